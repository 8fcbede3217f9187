/*
 * Checks the Charts screen against four seeded expense entries: the grand total, the per-category
 * lines, the group picker that narrows them, and the start and end dates that bound the sum with
 * both days included. Categories are expected in descending order of amount, with a single "No
 * receipt entries = 0.00" line when nothing falls in range. The date pickers start at the earliest
 * and latest entry dates, or at today without entries. A start after the end is refused and put
 * back.
 */
using System;
using Xunit;

namespace ExpApp.Tests
{
    public class ChartTests : PhoneTest
    {
        // Two groups, three categories, dates a month apart (2024-10-05 .. 2024-12-05).
        private void AddReceipts()
        {
            // Only Travel is inserted because Default Group already exists, as the no-receipts
            // test's picker shows; each Wait blocks until the rows are stored.
            DataManager.DatabaseConnection.InsertAsync(new ExpenseGroup { ExpenseGroupName = "Travel", Notes = "" }).Wait();
            DataManager.DatabaseConnection.InsertAllAsync(new[]
            {
                new ExpenseEntry { ID = 1, ExpenseGroupName = "Default Group", ExpenseDate = new DateTime(2024, 10, 5), Category = "Meals", Merchant = "Kedai", Amount = 1200.00 },
                new ExpenseEntry { ID = 2, ExpenseGroupName = "Travel", ExpenseDate = new DateTime(2024, 11, 5), Category = "Transportation", Merchant = "Grab", Amount = 30.25 },
                new ExpenseEntry { ID = 3, ExpenseGroupName = "Travel", ExpenseDate = new DateTime(2024, 12, 5), Category = "Meals", Merchant = "Cafe", Amount = 4.25 },
                new ExpenseEntry { ID = 4, ExpenseGroupName = "Default Group", ExpenseDate = new DateTime(2024, 12, 5), Category = "Parking", Merchant = "Mall", Amount = 5.00 }
            }).Wait();
        }

        [Fact]
        public void ChartsShowsAmountByCategoryAndRedrawsForAGroup()
        {
            AddReceipts();

            string screen = Do("tap Charts");
            Assert.StartsWith("== Amount by Category ==", screen);
            // All Groups: 1,200.00 + 30.25 + 4.25 + 5.00 = 1,239.50, with Meals at 1,200.00 + 4.25
            // = 1,204.25 listed first as the largest.
            Assert.Contains("label: Grand Total : 1,239.50\nchart: Meals = 1,204.25\nchart: Transportation = 30.25\nchart: Parking = 5.00\n", screen);
            Assert.Contains("picker GroupBy: All Groups  [All Groups | Default Group | Travel]", screen);
            Assert.Contains("date ChartStartDate: 2024-10-05\ndate ChartEndDate: 2024-12-05", screen);

            screen = Do("pick GroupBy Travel");
            // Travel keeps entries 2 and 3, so 30.25 + 4.25 = 34.50, and the trailing "label"
            // shows that no third chart line follows.
            Assert.Contains("label: Grand Total : 34.50\nchart: Transportation = 30.25\nchart: Meals = 4.25\nlabel", screen);
        }

        [Theory]
        [InlineData("All Groups", "2024-11-05", "2024-11-05", "30.25", "chart: Transportation = 30.25\n")]
        [InlineData("Default Group", "2024-10-05", "2024-11-05", "1,200.00", "chart: Meals = 1,200.00\n")]
        [InlineData("Travel", "2024-11-06", "2024-12-05", "4.25", "chart: Meals = 4.25\n")]
        [InlineData("All Groups", "2024-10-06", "2024-11-04", "0.00", "chart: No receipt entries = 0.00\n")]
        public void SumsTheGroupsReceiptsFromTheStartDayToTheEndDay(string group, string start, string end, string total, string entries)
        {
            // The first row uses 2024-11-05 for both ends and still finds entry 2, so both days
            // count. The third row starts a day after entry 2 and keeps only Travel's 4.25, and
            // the last range holds no entry at all.
            AddReceipts();
            Do("tap Charts", "pick GroupBy " + group, "date ChartEndDate " + end);

            string screen = Do("date ChartStartDate " + start);
            Assert.Contains("label: Grand Total : " + total + "\n" + entries + "label", screen);
        }

        [Fact]
        public void WithoutReceiptsShowsNoEntriesForToday()
        {
            string screen = Do("tap Charts");
            string today = DateTime.Today.ToString("yyyy-MM-dd");
            Assert.Contains("label: Grand Total : 0.00\nchart: No receipt entries = 0.00\nlabel", screen);
            Assert.Contains("picker GroupBy: All Groups  [All Groups | Default Group]", screen);
            Assert.Contains("date ChartStartDate: " + today + "\ndate ChartEndDate: " + today, screen);
        }

        [Theory]
        [InlineData("ChartStartDate", "2024-12-06", "alert \"Start Date\": Start Date must be before End Date.", "2024-10-05")]
        [InlineData("ChartEndDate", "2024-10-04", "alert \"End Date\": End Date must be after Start Date.", "2024-12-05")]
        public void RefusesAStartAfterTheEndAndPutsTheDateBack(string picker, string date, string alert, string before)
        {
            AddReceipts();
            Do("tap Charts", "pick GroupBy Travel");

            // 2024-12-06 is one day past the 2024-12-05 end, and 2024-10-04 is one day before the
            // 2024-10-05 start.
            Assert.Contains(alert, Do("date " + picker + " " + date));
            string screen = Do("OK");
            // After OK the picker holds its earlier date and the Travel total stays 34.50, so the
            // refused date never reached the sum.
            Assert.Contains("date " + picker + ": " + before + "\n", screen);
            Assert.Contains("label: Grand Total : 34.50\n", screen);
        }
    }
}
