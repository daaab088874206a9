/*
 * Plain holder for one tag's name, value and notes text.
 */
namespace SyncOCI.Model
{
    class TagValue
    {
        public string Tag { get; set; }
        public string Value { get; set; }
        public string Notes { get; set; }
        
    }
}
