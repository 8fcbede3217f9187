/*
 * Plain data holder for three string words, with no behavior.
 */
namespace ExpApp
{
    public class MerchantName
    {
        public string Word1 { get; set; }
        public string Word2 { get; set; }
        public string Word3 { get; set; }
    }
}
