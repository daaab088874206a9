/*
 * Plain holder pairing an object ID and module name with content text.
 */
namespace SyncOCI.Model
{
    class LogPullerModel
    {
        public int ElementObjID { get; set; } 
        public string ModuleName { get; set; }
        public string BinContent { get; set; }
    }
}
