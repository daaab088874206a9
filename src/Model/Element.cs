/*
 * Plain property bag with no logic describing one element: identity and metadata strings, two
 * timestamps, tag values, and key lists and flags with their operator strings.
 */
using System;
using System.Collections.Generic;

namespace SyncOCI.Model
{
    class Element
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Stereotype { get; set; }
        public string Author { get; set; }  
        public string PackageGUID { get; set; } 
        public string GUID { get; set; }    
        public string Notes { get; set; }
        public string Alias { get; set; }
        public string Version { get; set; } 
        public string Status { get; set; }  
        public string Phase { get; set; }   
        public string Keywords { get; set; }
        /// <summary>
        /// The list properties have no initializer, so each is null until a caller assigns it.
        /// </summary>
        public List<string> PackageURL { get; set; }
        public List<string> AttributesToSync { get; set; } 
        public DateTime Created { get; set; }   
        public DateTime Modified { get; set; }
        public List<TagValue> TagValues { get; set; }
        /// <summary>
        /// Nothing here keeps TagValuesKey and TagValuesKeyOperator the same length or paired;
        /// whoever fills them must do that.
        /// </summary>
        public List<string> TagValuesKey { get; set; }
        public List<string> TagValuesKeyOperator { get; set; }
        public bool AliasIsKey { get; set; }
        public string AliasKeyOperator { get; set; }
        public bool NameIsKey { get; set; }

        public string NameKeyOperator { get; set; }
    }
}
