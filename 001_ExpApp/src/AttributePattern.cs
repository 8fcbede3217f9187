/*
 * Holds a text pattern plus patterns excluded before and after it.
 */
namespace ExpApp
{
    public class AttributePattern
    {
        public string ExcludedPrevPattern { get; set; }
        public string Pattern {get;set;}
        public string ExcludedNextPattern { get; set; }
    }
}
