/*
 * Reads expense entries from the local SQLite connection and shapes them for Microcharts.
 * GetExpenseSumAmount totals amounts per category over whole days, CreatePieChart turns those
 * totals into coloured slices in the same order, and GetSearchDateRange gives the first and last
 * entry days.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microcharts;
using SkiaSharp;

namespace ExpApp
{
    public class ExpenseChartInput
    {
        public string GroupColumn { get; set; }
        public double SumAmount { get; set; }
    }

    public class SearchDateRange
    {
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
    }

    public static class ChartHelper
    {
        /// <summary>
        /// Passing this as groupBy turns the group filter off.
        /// </summary>
        public const string AllGroups = "All Groups";

        /// <summary>
        /// Ten colours are assigned by slice index and reused after that, so the eleventh slice
        /// gets the first colour again.
        /// </summary>
        private static readonly SKColor[] _chartColors =
        {
            SKColor.Parse("#0047AB"), SKColor.Parse("#F28E2B"), SKColor.Parse("#59A14F"), SKColor.Parse("#E15759"),
            SKColor.Parse("#76B7B2"), SKColor.Parse("#EDC948"), SKColor.Parse("#B07AA1"), SKColor.Parse("#FF9DA7"),
            SKColor.Parse("#9C755F"), SKColor.Parse("#BAB0AC")
        };

        // Sum of receipt amounts by category, for all groups or one group, from the start day to the end day
        public static async Task<List<ExpenseChartInput>> GetExpenseSumAmount(string groupBy, DateTime startDate, DateTime endDate)
        {
            DateTime fromDate = startDate.Date;
            // The end bound is midnight after the end day and is compared with <, so entries at
            // any time on the end day count. An end of day D at 14:30 gives day D+1 at 00:00.
            DateTime toDate = endDate.Date.AddDays(1);

            List<ExpenseEntry> expenseEntryList = await DataManager.DatabaseConnection.Table<ExpenseEntry>()
                .Where(e => e.ExpenseDate >= fromDate && e.ExpenseDate < toDate).ToListAsync();

            // Only the date filter runs in SQLite; the group filter and per-category sums run in
            // memory on the loaded rows. Empty or null categories are pooled under
            // ExpAppDefaults.NoCategoryAttribute, and the largest total comes first.
            return expenseEntryList
                .Where(e => groupBy == AllGroups || e.ExpenseGroupName == groupBy)
                .GroupBy(e => string.IsNullOrEmpty(e.Category) ? ExpAppDefaults.NoCategoryAttribute : e.Category)
                .Select(g => new ExpenseChartInput { GroupColumn = g.Key, SumAmount = g.Sum(e => e.Amount) })
                .OrderByDescending(c => c.SumAmount)
                .ToList();
        }

        public static PieChart CreatePieChart(List<ExpenseChartInput> chartInput)
        {
            List<ChartEntry> chartEntries = new List<ChartEntry>();

            for (int i = 0; i < chartInput.Count; i++)
            {
                // ValueLabel shows two decimals with the current culture's thousands separators.
                // For example, 1234.5 becomes 1,234.50 and 0 becomes 0.00.
                chartEntries.Add(new ChartEntry((float)chartInput[i].SumAmount)
                {
                    Label = chartInput[i].GroupColumn,
                    ValueLabel = chartInput[i].SumAmount.ToString("#,###,###,##0.00"),
                    Color = _chartColors[i % _chartColors.Length]
                });
            }

            return new PieChart { Entries = chartEntries };
        }

        // Dates spanning all receipt entries (today when there are none)
        public static async Task<SearchDateRange> GetSearchDateRange()
        {
            List<ExpenseEntry> expenseEntryList = await DataManager.DatabaseConnection.Table<ExpenseEntry>().ToListAsync();

            if (expenseEntryList.Count == 0)
            {
                return new SearchDateRange { StartDate = DateTime.Today, EndDate = DateTime.Today };
            }

            return new SearchDateRange
            {
                StartDate = expenseEntryList.Min(e => e.ExpenseDate).Date,
                EndDate = expenseEntryList.Max(e => e.ExpenseDate).Date
            };
        }
    }
}
