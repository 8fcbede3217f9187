/*
 * Plain data holder for two string words, with no behavior.
 */
namespace ExpApp
{
    public class MerchantAttribute
    {
        public string Word1 { get; set; }
        public string Word2 { get; set; }
    }
}
