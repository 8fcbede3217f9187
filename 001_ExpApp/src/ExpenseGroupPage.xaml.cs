/*
 * Lists expense groups from the SQLite store and lets the user search, add, edit or delete a
 * group, or open its entries. Each time the page appears, it reloads the group list if the
 * ExpenseGroup table exists. It then filters that list through DataManager.SearchExpenseGroups,
 * which search-text changes also call on the cached _expenseGroupList. Context for
 * ExpenseGroupDetail and ExpenseEntryPage is passed through static DataManager flags and
 * ExpenseGroupName, set just before each push. Deleting a group removes its entries' image files,
 * its entry rows and the group row, then reloads the list.
 */
using System;
using System.Collections.Generic;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ExpApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ExpenseGroupPage : ContentPage
    {
        /// <summary>
        /// Rows from the last database load, or null when the ExpenseGroup table is absent; search
        /// filters this copy without querying again.
        /// </summary>
        List<ExpenseGroup> _expenseGroupList;
        protected override async void OnAppearing()
        {
            // When the entry screen was requested from the menu, the page forwards there at once
            // and skips loading groups.
            if (DataManager.LaunchEntryFromMenu)
            {
                await Navigation.PushAsync(new ExpenseEntryPage());
                return;
            }


            // Checking sqlite_master first avoids querying the ExpenseGroup table before it has
            // been created.
            string sqlStmt = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = 'ExpenseGroup'";
            int expenseGroupTableCountResult = await DataManager.DatabaseConnection.ExecuteScalarAsync<int>(sqlStmt);

            if (expenseGroupTableCountResult > 0)
            {
                _expenseGroupList = await DataManager.DatabaseConnection.Table<ExpenseGroup>().ToListAsync();

            }
            else
            {
                _expenseGroupList = null;
            }

            // Null search text gives the unfiltered view of the freshly loaded list.
            ExpenseGroupList.ItemsSource = DataManager.SearchExpenseGroups(null, _expenseGroupList);


            // The hints below appear only when exactly one group exists.
            if (_expenseGroupList != null && _expenseGroupList.Count == 1)
            {
                if (DataManager.LaunchGroupFromMenu)
                {
                    // The flag is cleared before the alert is awaited, so this hint shows once per
                    // menu launch.
                    DataManager.LaunchGroupFromMenu = false;
                    await DisplayAlert("Receipt Group", "Tap \"+\" to create additional groups.", "OK");
                }

                // The stored-receipts hint needs at least one receipt in the default group and
                // FirstEntry still set, and it clears FirstEntry afterwards so it is shown once.
                var receiptList = await DataManager.QueryExpenseEntryByGroup(true, ExpAppDefaults.DefaultExpenseGroupName);

                if (receiptList != null && receiptList.Count > 0 && DataManager.FirstEntry == true)
                {
                    await DisplayAlert("Receipt Group", "Your receipts have been stored in \"" + ExpAppDefaults.DefaultExpenseGroupName + "\". You may also tap \"+\" to create additional groups and re-assign your receipt's Group on \"Enter Receipt\" screen.", "OK");
                    DataManager.FirstEntry = false;
                }

            }

            base.OnAppearing();
        }

        void Handle_SearchTextChanged(object sender, Xamarin.Forms.TextChangedEventArgs e)
        {
            ExpenseGroupList.ItemsSource = DataManager.SearchExpenseGroups(e.NewTextValue, _expenseGroupList);
        }
     
        async void Handle_PlusActivated(object sender, System.EventArgs e)
        {
            try
            {
                // Any exception from the analytics call is discarded, so adding a group still
                // proceeds.
                DependencyService.Get<IFirebaseAnalyticsHelper>().SendEvent("AddGroup");
            }
            catch
            {

            }

            ExpenseGroup expenseGroup = new ExpenseGroup { ExpenseGroupName = string.Empty };
            // The new-record flag and blank shared name are set before the detail page is pushed
            // with an empty group.
            DataManager.ExpenseGroupNewRecord = true;
            DataManager.ExpenseGroupName = string.Empty;
            await Navigation.PushAsync(new ExpenseGroupDetail(expenseGroup));
        }

        async void Handle_EditClicked(object sender, System.EventArgs e)
        {
            var menuItem = sender as MenuItem;
            ExpenseGroup expenseGroup = menuItem.CommandParameter as ExpenseGroup;

            // Comparing the trimmed name blocks editing the default group even if its stored name
            // has surrounding spaces.
            if (expenseGroup.ExpenseGroupName.Trim() == ExpAppDefaults.DefaultExpenseGroupName)
            {
                await DisplayAlert("Edit Group", "Default Group cannot be edited.", "OK");
                return;
            }

            DataManager.ExpenseGroupNewRecord = false;
            // The flag and the current name are set before the push, so they are in place when
            // ExpenseGroupDetail opens.
            DataManager.ExpenseGroupName = expenseGroup.ExpenseGroupName;
            await Navigation.PushAsync(new ExpenseGroupDetail(expenseGroup));
        }

        async void Handle_DeleteClicked(object sender, System.EventArgs e)
        {
            var menuItem = sender as MenuItem;
            ExpenseGroup expenseGroup = menuItem.CommandParameter as ExpenseGroup;
            if (expenseGroup.ExpenseGroupName.Trim() == ExpAppDefaults.DefaultExpenseGroupName)
            {
                await DisplayAlert("Delete Group", "Default Group cannot be deleted.", "OK");
                return;
            }

            DataManager.ExpenseGroupNewRecord = false;
            // Nothing is deleted unless the user answers Yes.
            var result = await this.DisplayAlert("Delete Group", MessageHelper.ConfirmationMessage, "Yes", "No");
            if (result == true)
            {
                string sqlStmtGetEntries = "SELECT * FROM ExpenseEntry WHERE ExpenseGroupName = ?";


                string sqlStmt = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = 'ExpenseEntry'";
                string sqlStmtCount = "SELECT COUNT(*) FROM ExpenseEntry WHERE ExpenseGroupName = ?";
                int expenseEntryTableCountResult = await DataManager.DatabaseConnection.ExecuteScalarAsync<int>(sqlStmt);
                int expenseEntryCountResult = await DataManager.DatabaseConnection.ExecuteScalarAsync<int>(sqlStmtCount, expenseGroup.ExpenseGroupName);


                if (expenseEntryTableCountResult > 0)
                {
                    if (expenseEntryCountResult > 0)
                    {
                        // Image files are removed while the entry rows still hold their
                        // ImageReference paths; deleting the rows first would lose those paths.
                        var expenseEntryList = await DataManager.DatabaseConnection.QueryAsync<ExpenseEntry>(sqlStmtGetEntries, expenseGroup.ExpenseGroupName);
                        foreach (ExpenseEntry expenseEntry in expenseEntryList)
                        {
                            if (!string.IsNullOrEmpty(expenseEntry.ImageReference))
                            {
                                var filePath = expenseEntry.ImageReference;
                                if (System.IO.File.Exists(filePath))
                                {
                                    System.IO.File.Delete(filePath);
                                }
                            }
                        }

                    }

                    // Deletes every entry with this group name, and runs only when the
                    // ExpenseEntry table exists.
                    string sqlStmtEntry = "DELETE FROM ExpenseEntry WHERE ExpenseGroupName = ?";
                    await DataManager.DatabaseConnection.ExecuteAsync(sqlStmtEntry, expenseGroup.ExpenseGroupName);
                }

                string sqlStmtGroup = "DELETE FROM ExpenseGroup WHERE ExpenseGroupName = ? ";
                await DataManager.DatabaseConnection.ExecuteAsync(sqlStmtGroup, expenseGroup.ExpenseGroupName);

                // The list is reloaded from the database and shown unfiltered, so any search text
                // currently entered is not reapplied.
                _expenseGroupList = await DataManager.DatabaseConnection.Table<ExpenseGroup>().ToListAsync();

                ExpenseGroupList.ItemsSource = DataManager.SearchExpenseGroups(null, _expenseGroupList);
            }

        }

        void Handle_ItemSelected(object sender, Xamarin.Forms.SelectedItemChangedEventArgs e)
        {
            var expenseGroup = e.SelectedItem;
        }

        async void Handle_ExpenseListItemTapped(object sender, Xamarin.Forms.ItemTappedEventArgs e)
        {
            // The tapped group's name and the export-message flag are stored in DataManager before
            // ExpenseEntryPage is pushed.
            DataManager.ExpenseGroupName = (e.Item as ExpenseGroup).ExpenseGroupName;

            DataManager.DisplayExportMessage = true;
            await Navigation.PushAsync(new ExpenseEntryPage());

        }

        public ExpenseGroupPage()
        {
            // Builds the controls declared in XAML, including ExpenseGroupList, which the handlers
            // above fill.
            InitializeComponent();
        }
    }
}
