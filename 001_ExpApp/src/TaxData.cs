/*
 * Holds a tax rate and a tolerance range as doubles.
 */
namespace ExpApp
{
    public class TaxData
    {
        public double TaxRate { get; set; }
        public double TaxToleranceRange { get; set; }
    }
}
