/*
 * Validates and saves an expense category from a Xamarin.Forms page that both creates and edits
 * categories. When the tick is activated, the handler trims and checks the entered name, confirms
 * the ExpenseCategory table exists and rejects duplicate names. It then inserts or updates the row
 * and closes the page. The shared DataManager state decides the mode: ExpenseCategoryNewRecord
 * chooses insert versus update, and ExpenseCategoryName holds the name of the record being edited.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System;
using System.Text.RegularExpressions;

namespace ExpApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ExpenseCategoryDetailPage : ContentPage
    {
        //****** This page supports both add new expense category and edit existing expense category.

        // Input values
        string _inputExpenseCategoryName = null;
        string _inputNotes = null;

        private async void Handle_TickActivated(object sender, EventArgs e)
        {
            // Any analytics failure is swallowed so that it can never block the save.
            try
            {
                //Track button events
                DependencyService.Get<IFirebaseAnalyticsHelper>().SendEvent("SaveCategory");
            }
            catch
            {
            }

            // Input validation
            _inputExpenseCategoryName = (InputExpenseCategoryName.Text ?? string.Empty).Trim();

            // Null text becomes an empty string before trimming, so an input of only spaces is
            // rejected here.
            if (string.IsNullOrEmpty(_inputExpenseCategoryName))
            {
                await DisplayAlert("Category", "Category Name cannot be left empty.", "OK");
                return;
            }

            if (Regex.Match(_inputExpenseCategoryName, "'").Success)
            {
                await DisplayAlert("Category", "Apostrophe(') is not allowed.", "OK");
                return;
            }

            string query = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = 'ExpenseCategory'";
            // sqlite_master lists the database's tables, so a count of 0 means ExpenseCategory has
            // not been created.
            if (await DataManager.DatabaseConnection.ExecuteScalarAsync<int>(query) == 0)
            {
                await DisplayAlert("Category", "Category Table does not exist.", "OK");
                return;
            }

            // Check for duplicated ExpenseCategory name
            query = "SELECT count(*) FROM ExpenseCategory WHERE ExpenseCategoryName = ?";
            if (await DataManager.DatabaseConnection.ExecuteScalarAsync<int>(query, _inputExpenseCategoryName) > 0)
            {
                // A matching name is allowed only when editing and the name is unchanged. For
                // example, saving "Food" while editing "Food" passes, but renaming it to an
                // existing "Rent" is rejected.
                if (DataManager.ExpenseCategoryNewRecord || _inputExpenseCategoryName != DataManager.ExpenseCategoryName)
                {
                    await DisplayAlert("Category", _inputExpenseCategoryName +" already exists.", "OK");
                    return;
                }
            }

            _inputNotes = InputNotes.Text;

            // Create a new SC record or object to set up the new values
            ExpenseCategory inputExpenseCategory = new ExpenseCategory
            {
                ExpenseCategoryName = _inputExpenseCategoryName,
                Notes = _inputNotes,
            };

            // Update or insert record
            if (DataManager.ExpenseCategoryNewRecord) // Add new record to the database table.
            {
                await DataManager.DatabaseConnection.InsertAsync(inputExpenseCategory);
                // Clearing the flag means the shared state no longer calls for an insert.
                DataManager.ExpenseCategoryNewRecord = false;
            }
            else // Update existing record to the database
            {
                query = "UPDATE ExpenseCategory SET ExpenseCategoryName = ?, Notes = ? WHERE ExpenseCategoryName = ? ";
                // The WHERE clause uses the old name because the row is found by name.
                await DataManager.DatabaseConnection.ExecuteAsync(query, inputExpenseCategory.ExpenseCategoryName, inputExpenseCategory.Notes, DataManager.ExpenseCategoryName);

                //Update ExpenseEntry table expenseCategory so that the category name matches
                query = "UPDATE ExpenseEntry SET Category = ? WHERE Category = ? ";
                // This runs after the rename and uses the same old name, so entries follow their
                // category to its new name.
                await DataManager.DatabaseConnection.ExecuteAsync(query, inputExpenseCategory.ExpenseCategoryName, DataManager.ExpenseCategoryName);
            }

            // The page closes only after a successful save; every validation failure returns
            // earlier and leaves the page open.
            await Navigation.PopAsync();
        }

        public ExpenseCategoryDetailPage(ExpenseCategory expenseCategory)
        {
            InitializeComponent();

            // The passed category becomes the page's binding source.
            BindingContext = expenseCategory;

            _inputExpenseCategoryName = expenseCategory.ExpenseCategoryName;
            _inputNotes = expenseCategory.Notes;
        }
    }
}
