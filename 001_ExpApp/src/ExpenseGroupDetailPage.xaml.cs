/*
 * Validates an expense group typed into this page and saves it. A new group is inserted; an
 * existing group is renamed or edited, and the new name is carried over to its expense entries.
 * The constructor binds the page to the given group. The tick handler reads the controls, rejects
 * bad names, writes through DataManager's shared connection and pops the page.
 * DataManager.ExpenseGroupNewRecord and DataManager.ExpenseGroupName must be set first, since they
 * choose insert or update and name the row to change.
 */
using System;
using System.Text.RegularExpressions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ExpApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ExpenseGroupDetail
    {
        private string _inputExpenseGroupName;
        private string _inputNotes;
        private async void Handle_TickActivated(object sender, EventArgs e)
        {
            // An analytics failure is swallowed so that the save still goes ahead.
            try
            {
                DependencyService.Get<IFirebaseAnalyticsHelper>().SendEvent("SaveReceiptGroup");
            }
            catch
            {

            }

            // A null Text becomes empty, and trimming lets a name of only spaces fail the empty
            // check.
            _inputExpenseGroupName = (InputExpenseGroupName.Text ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(_inputExpenseGroupName))
            {
                await DisplayAlert("Group", "Group Name cannot be left empty.", "OK");
                return;
            }

            if (_inputExpenseGroupName == ExpAppDefaults.DefaultExpenseGroupName)
            {
                await DisplayAlert("Group", ExpAppDefaults.DefaultExpenseGroupName + " is internally assigned and cannot be changed.", "OK");
                return;
            }

            if (Regex.Match(_inputExpenseGroupName, @"'").Success == true)
            {
                await DisplayAlert("Group", "Apostrophe(') is not allowed.", "OK");
                return;
            }


            var sqlWhereClauseCheckTableExists =
                "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = 'ExpenseGroup'";

            var checkTableExists =
                await DataManager.DatabaseConnection.ExecuteScalarAsync<int>(sqlWhereClauseCheckTableExists);
            // Stops here when the table is missing, so the count query below never runs against
            // it.
            if (checkTableExists == 0)
            {
                await DisplayAlert("Group", "Group Table does not exist", "OK");
                return;
            }

            var count = "SELECT count(*) FROM ExpenseGroup WHERE ExpenseGroupName = ?";
            var countRows = await DataManager.DatabaseConnection.ExecuteScalarAsync<int>(count, _inputExpenseGroupName);
            if (countRows > 0)
            {

                // An existing match passes only when editing with the name unchanged. Editing
                // "Travel" and keeping "Travel" saves, but a new "Travel" or renaming "Food" to
                // "Travel" is rejected.
                if (DataManager.ExpenseGroupNewRecord == true || _inputExpenseGroupName != DataManager.ExpenseGroupName)
                {
                    await DisplayAlert("Group", _inputExpenseGroupName + " already exists.", "OK");
                    return;
                }
            }

            _inputNotes = InputNotes.Text;

            var newExpenseGroup = new ExpenseGroup()
            {
                ExpenseGroupName = _inputExpenseGroupName,
                Notes = _inputNotes
            };

            if (DataManager.ExpenseGroupNewRecord)
            {
                await DataManager.DatabaseConnection.InsertAsync(newExpenseGroup);
                DataManager.ExpenseGroupNewRecord = false;
            }
            else
            {
                // The old name in DataManager.ExpenseGroupName picks the row, so a renamed group
                // is still found.
                var sql = "UPDATE ExpenseGroup " +
                          "SET ExpenseGroupName = ?, Notes = ? " +
                          "WHERE ExpenseGroupName = ? ";

                await DataManager.DatabaseConnection.ExecuteAsync(sql, newExpenseGroup.ExpenseGroupName,
                    newExpenseGroup.Notes, DataManager.ExpenseGroupName);

                // Entries refer to their group by name, so a rename must update them too.
                sql = "UPDATE ExpenseEntry " +
                      "SET ExpenseGroupName = ? " +
                      "WHERE ExpenseGroupName = ? ";

                await DataManager.DatabaseConnection.ExecuteAsync(sql, newExpenseGroup.ExpenseGroupName, DataManager.ExpenseGroupName);
            }

            await Navigation.PopAsync();
        }

        public ExpenseGroupDetail(ExpenseGroup expenseGroup)
        {
            InitializeComponent();
            BindingContext = expenseGroup;
            // These fields are overwritten from the controls when the tick handler runs.
            _inputExpenseGroupName = expenseGroup.ExpenseGroupName;
            _inputNotes = expenseGroup.Notes;
        }
    }

}
