/*
 * Lists the expense categories stored in the SQLite database and lets the user filter them, add
 * one, edit or delete one, and tap one to pick it for a calling page. Each time the page appears,
 * OnAppearing reloads and sorts the rows into _expenseCategoryList, and search then filters that
 * cached list rather than querying again. Add and edit set DataManager flags before opening
 * ExpenseCategoryDetailPage, and a tap hands the chosen name back through DataManager before
 * popping. The "No Category" entry can't be edited or deleted, and a category still named by
 * ExpenseEntry rows can't be deleted.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Linq;

namespace ExpApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ExpenseCategoryPage : ContentPage
    {
        /// <summary>
        /// Cache of the category rows that search filters; it stays null when the ExpenseCategory
        /// table doesn't exist yet.
        /// </summary>
        private List<ExpenseCategory> _expenseCategoryList;

        /// <summary>
        /// OnAppearing
        /// </summary>
        protected async override void OnAppearing()
        {
            // Checks sqlite_master first, so a fresh database without the table leaves the list
            // null instead of querying a missing table.
            string sQLString = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = 'ExpenseCategory'";
            int count = await DataManager.DatabaseConnection.ExecuteScalarAsync<int>(sQLString);
            if (count > 0) 
            {
                // table exists
                _expenseCategoryList = await DataManager.DatabaseConnection.Table<ExpenseCategory>().ToListAsync();
                if (_expenseCategoryList != null && _expenseCategoryList.Count > 0) {
                    // Sorts by name with the default string comparer, so an empty list or a single
                    // row is left as loaded.
                    _expenseCategoryList = _expenseCategoryList.OrderBy(o => o.ExpenseCategoryName).ToList();
                }
            }
            else
            {
                // table does not exist
                _expenseCategoryList = null;
            }
            // A null search text is passed so the list shows as loaded rather than filtered.
            ExpenseCategoryList.ItemsSource = DataManager.SearchExpenseCategories(null, _expenseCategoryList);
            base.OnAppearing();
        }

        /// <summary>
        /// OnSearchTextChanged
        /// </summary>
        void Handle_SearchTextChanged(object sender, Xamarin.Forms.TextChangedEventArgs e)
        {
            // Filters the cached rows from the last load; the database is not queried on each
            // keystroke.
            ExpenseCategoryList.ItemsSource = DataManager.SearchExpenseCategories(e.NewTextValue, _expenseCategoryList);

        }

        /// <summary>
        /// OnPlusActivated
        /// </summary>
        async void Handle_PlusActivated(object sender, EventArgs e)
        {
            // Any exception from the analytics service is swallowed, so a failed event never stops
            // the add page from opening.
            try
            {
                DependencyService.Get<IFirebaseAnalyticsHelper>().SendEvent("AddCategory");
            }
            catch
            {
            }

            ExpenseCategory expenseCategory = new ExpenseCategory {ExpenseCategoryName = string.Empty};
            // The detail page opens with a blank name and this flag set to true to mark the record
            // as new.
            DataManager.ExpenseCategoryNewRecord = true;
            await Navigation.PushAsync(new ExpenseCategoryDetailPage(expenseCategory));

        }

        /// <summary>
        /// OnEditClicked
        /// </summary>
        async void Handle_EditClicked(object sender, EventArgs e)
        {
            var mi = ((MenuItem)sender);
            ExpenseCategory expenseCategory = (ExpenseCategory)mi.CommandParameter;
            // Trims before comparing, so the protected entry is still caught when its stored name
            // has surrounding spaces.
            if (expenseCategory.ExpenseCategoryName.Trim() == ExpAppDefaults.NoCategoryAttribute)
            {
                await DisplayAlert("Edit Category", "No Category entry cannot be edited.", "OK");
                return;
            }
            DataManager.ExpenseCategoryNewRecord = false;
            // Keeps the name as it was before editing, since the row is later found by name.
            DataManager.ExpenseCategoryName = expenseCategory.ExpenseCategoryName;
            await Navigation.PushAsync(new ExpenseCategoryDetailPage(expenseCategory));
        }

        /// <summary>
        /// OnDeleteClicked
        /// </summary>
        async void Handle_DeleteClicked(object sender, EventArgs e)
        {
            var mi = ((MenuItem)sender);
            ExpenseCategory expenseCategory = (ExpenseCategory)mi.CommandParameter;
            if (expenseCategory.ExpenseCategoryName.Trim() == ExpAppDefaults.NoCategoryAttribute)
            {
                await DisplayAlert("Delete Category", "No Category entry cannot be deleted.", "OK");
                return;
            }
            DataManager.ExpenseCategoryNewRecord = false;
            bool answer = await DisplayAlert("Delete Category", MessageHelper.ConfirmationMessage, "Yes", "No");
            if (answer)
            {
                // Entries link to categories by name, so a category counts as in use if any
                // ExpenseEntry row has that name in Category; if the ExpenseEntry table is absent,
                // the count stays 0.
                string sQLString = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = 'ExpenseEntry'";
                string sQLStringExpenseEntryCount = "SELECT COUNT(*) FROM ExpenseEntry WHERE Category = ?";
                int countTable = await DataManager.DatabaseConnection.ExecuteScalarAsync<int>(sQLString);
                int countCheck = 0;
                if (countTable > 0)
                {
                    countCheck = await DataManager.DatabaseConnection.ExecuteScalarAsync<int>(sQLStringExpenseEntryCount, new Object[] { expenseCategory.ExpenseCategoryName });
                }
                if (countCheck > 0)
                {
                    await DisplayAlert("Delete", "Unable to delete selected Category as it is being used.", "OK");
                    return;
                }

                sQLString = "DELETE FROM ExpenseCategory WHERE ExpenseCategoryName = ? ";
                await DataManager.DatabaseConnection.ExecuteAsync(sQLString, new Object[] { expenseCategory.ExpenseCategoryName });
                // Reloads the rows after the delete, without the name sort that OnAppearing
                // applies.
                _expenseCategoryList = await DataManager.DatabaseConnection.Table<ExpenseCategory>().ToListAsync();
                ExpenseCategoryList.ItemsSource = DataManager.SearchExpenseCategories(null, _expenseCategoryList);
            }
        }

        /// <summary>
        /// OnItemSelected
        /// </summary>
        void Handle_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            var item = e.SelectedItem;
        }

        /// <summary>
        /// OnExpenseCategoryListItemTapped
        /// </summary>
        async void Handle_ExpenseCategoryListItemTapped(object sender, ItemTappedEventArgs e)
        {
            ExpenseCategory expenseCategory = (ExpenseCategory)e.Item;
            // When the page was opened from settings, a tap only clears the flag and stays here;
            // otherwise the tapped name is stored and the page pops back to its caller.
            if (DataManager.LaunchFromSettings)
            {
                DataManager.LaunchFromSettings = false;
            }
            else
            {
                DataManager.SelectedExpenseCategoryName = expenseCategory.ExpenseCategoryName;
                DataManager.PickListItemSelected = true;
                await Navigation.PopAsync();
            }

        }

        /// <summary>
        /// ExpenseCategoryPage
        /// </summary>
        public ExpenseCategoryPage()
        {
            InitializeComponent();
        }
    }
}
