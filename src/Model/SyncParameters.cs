/*
 * Message subtype carrying sync settings: stereotype and tag filter, routing key and queue name,
 * object ID, product name, and PortRule pairs of source and target stereotypes.
 */
using System.Collections.Generic;

namespace SyncOCI.Model
{
    class SyncParameters: Message
    {
        public string Stereotype { get; set; }
        public string TagName { get; set; }
        public string TagValue { get; set; }
        public string RoutingKey { get; set; }
        public int ObjectID { get; set; }
        public string QueueName { get; set; }

        public string ProductName { get; set; }

        public class PortRule
        {
            public string StereotypeSource { get; set; }
            public string StereotypeTarget { get; set; }
        }

        public List<PortRule> PortRules { get; set; }
    }
}
