/*
 * Shows a pie chart of expense sums for a chosen date range and expense group, with a grand total
 * label above it. OnAppearing loads the saved date range and the group names into the pickers and
 * then draws the chart. The date handlers keep the last accepted dates in fields and put the
 * picker back to them when the dates would be out of order. The date and group handlers redraw
 * only while DataManager.LaunchChartFromMenu is false, which OnAppearing sets just before its own
 * draw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ExpApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ExpenseChart : ContentPage
    {
        /// <summary>
        /// Last accepted start date; the start handler restores the picker to it when a later date
        /// is rejected.
        /// </summary>
        private DateTime _chartStartDate;
        private DateTime _chartEndDate;
        /// <summary>
        /// Picker text, either "All Groups" or a group name, passed unchanged to ChartHelper.
        /// </summary>
        private string _groupBy;

        public ExpenseChart()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Callers do not await this; each call queries sums for the current fields and replaces
        /// the label and chart.
        /// </summary>
        public async void GenerateVisual()
        {   
            List<ExpenseChartInput> chartInput = null;
            string txtTotalText = "0.00";

            chartInput = await ChartHelper.GetExpenseSumAmount(_groupBy, _chartStartDate, _chartEndDate);
            // With no rows, a single zero-valued slice is used so the chart still has something to
            // draw.
            if (chartInput.Count > 0)
            {
                // Sums 12.5 and 1000 display as "Grand Total : 1,012.50".
                txtTotalText = "Grand Total : " + chartInput.Sum(s => s.SumAmount).ToString( "#,###,###,##0.00");
            }
            else
            {
                txtTotalText = "Grand Total : 0.00";

                // No records being returned, so populate a 0 value for a default chart.
                chartInput = new List<ExpenseChartInput>
                {
                    new ExpenseChartInput{ GroupColumn = "No receipt entries", SumAmount = 0d }
                };
            }
           
            GrandTotal.Text = txtTotalText;
            
            Microcharts.PieChart chart = ChartHelper.CreatePieChart(chartInput);
            // The previous chart stays on screen when CreatePieChart returns null.
            if (chart != null)
            {
                ExpenseChartView.Chart = chart;
            }            
        }

        protected override async void OnAppearing()
        {
            SearchDateRange dataSearchDateRange = await ChartHelper.GetSearchDateRange();
            ChartStartDate.Date = dataSearchDateRange.StartDate;
            ChartEndDate.Date = dataSearchDateRange.EndDate;
            _chartStartDate = ChartStartDate.Date;
            _chartEndDate = ChartEndDate.Date;

            GroupBy.Items.Clear();

            List<ExpenseGroup> GroupList =
               await DataManager.DatabaseConnection.Table<ExpenseGroup>().ToListAsync();

            // Index 0 is the catch-all entry, and the group names follow it in table order.
            GroupBy.Items.Add("All Groups");
            foreach (ExpenseGroup group in GroupList)
            {
                GroupBy.Items.Add(group.ExpenseGroupName);
            }

            // Setting the index raises Handle_GroupByIndexChanged, which fills _groupBy before the
            // draw below.
            GroupBy.SelectedIndex = 0;

            // Once this is cleared, later picker changes redraw the chart on their own.
            DataManager.LaunchChartFromMenu = false;
            GenerateVisual();
        }

        private async void Handle_ChartStartDateSelected(object sender, DateChangedEventArgs e)
        {
            // Equal start and end dates are accepted.
            if (ChartStartDate.Date > ChartEndDate.Date)
            {
                await DisplayAlert("Start Date", "Start Date must be before End Date.", "OK");

                ChartStartDate.Date = _chartStartDate;
            }
            else
            {
                _chartStartDate = ChartStartDate.Date;
                if (!DataManager.LaunchChartFromMenu)
                {
                    GenerateVisual();
                }
            }
        }

        private async void Handle_ChartEndDateSelected(object sender, DateChangedEventArgs e)
        {
            if (ChartEndDate.Date < ChartStartDate.Date)
            {
                await DisplayAlert("End Date", "End Date must be after Start Date.", "OK");

                ChartEndDate.Date = _chartEndDate;
            }
            else
            {
                _chartEndDate = ChartEndDate.Date;
                if (!DataManager.LaunchChartFromMenu)
                {
                    GenerateVisual();
                }
            }
        }

        private void Handle_GroupByIndexChanged(object sender, EventArgs e)
        {
            // The index is -1 while the items are cleared, so that event is ignored.
            if (((Picker)sender).SelectedIndex != -1)
            {
                _groupBy = GroupBy.Items[((Picker)sender).SelectedIndex];
                if (DataManager.LaunchChartFromMenu == false)
                {
                    GenerateVisual();
                }
            }
        }
    }
}
