/*
 * Plain data shape with no logic: an object identified by Guid and ObjectID with a stereotype and
 * tag map, plus attribute and tag-value lists of Connection pairs linking a Source Port to a
 * Target Port.
 */
using System.Collections.Generic;

namespace SyncOCI.Model
{
    class SyncConfiguration
    {
        public string Guid { get; set; }
        public int ObjectID { get; set; }
        public string Stereotype { get; set; }
        /// <summary>
        /// The dictionaries and lists have no initializer, so they are null until assigned.
        /// </summary>
        public Dictionary<string, string> TagValues { get; set; }
        public List<Connection> AttributeConnections { get; set; }
        public List<Connection> TagValueConnections { get; set; }

        public class Connection
        {
            public Port Source { get; set; }

            public Port Target { get; set; }
        }

        public class Port
        {
            public string Name { get; set; }
            public string Guid { get; set; }
            public int ObjectID { get; set; }
            public string Stereotype { get; set; }
            public Dictionary<string, string> TagValues { get; set; }

        }
    }
}
