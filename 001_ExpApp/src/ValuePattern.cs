/*
 * Holds pattern strings for a value, its last part and a currency symbol, plus a separator flag.
 */
namespace ExpApp
{
    public class ValuePattern
    {
        public string InitialValue { get; set; }
        public string LastPartPattern { get; set; }
        public string EntireValuePattern { get; set; }
        public bool AlternateThousandSeparator { get; set; }
        public string CurrencySymbolPattern { get; set; }
    }
}
