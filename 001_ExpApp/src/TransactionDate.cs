/*
 * Holds year, month and day as separate integers, without validation.
 */
namespace ExpApp
{
    public class TransactionDate
    {
        public int TransactionYear { get; set; }
        public int TransactionMonth { get; set; }
        public int TransactionDay { get; set; }
    }
}
