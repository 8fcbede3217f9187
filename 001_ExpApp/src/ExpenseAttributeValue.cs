/*
 * Pairs a numeric value with an attribute string and the strings recorded before and after it.
 */
namespace ExpApp
{
    public class ExpenseAttributeValue
    {
        public string PrevExpenseAttribute { get; set; }
        public string ExpenseAttribute { get; set; }
        public string NextExpenseAttribute { get; set; }

        public double ExpenseValue { get; set; }
    }
}
