/*
 * Checks the receipt group, receipt and category screens by running device scripts, comparing both
 * the rendered screen text and the database rows behind it. AddGroup and AddReceipt bundle the
 * usual taps. They expect to start on the list whose add button they press, and they return the
 * screen shown after saving. The tests cover name checks, the protected Default Group and No
 * Category entries, search filtering, renames reaching stored receipts, deletes removing receipts
 * and image files, and per-group counts and totals.
 */
using System.IO;
using Xunit;

namespace ExpApp.Tests
{
    public class GroupsReceiptsCategoriesTests : PhoneTest
    {
        /// <summary>
        /// Called from the Receipt Groups list. The returned screen is the list after saving, so
        /// callers can check the new row.
        /// </summary>
        string AddGroup(string name)
        {
            return Do("tap plus.webp", "type InputExpenseGroupName " + name, "tap check.webp");
        }

        /// <summary>
        /// The extra lines run between filling the fields and saving, for example to set tax,
        /// category, date, notes, group or image.
        /// </summary>
        string AddReceipt(string merchant, string amount, params string[] more)
        {
            Do("tap +", "type InputMerchant " + merchant, "type InputAmount " + amount);
            Do(more);
            return Do("tap check.webp");
        }

        [Fact]
        public void ReceiptGroupsAreAddedSearchedRenamedAndDeleted()
        {
            // The first visit shows a hint alert over the list.
            string screen = Do("tap Receipt Groups");
            Assert.Contains("alert \"Receipt Group\": Tap \"+\" to create additional groups.", screen);
            screen = Do("OK");
            Assert.Contains("1. Default Group | 0 receipts | Total Amount: 0.00", screen);
            AddGroup("Office");
            // After Default Group and Office, the new Travel group is row 3.
            Assert.Contains("3. Travel | 0 receipts | Total Amount: 0.00", AddGroup("Travel"));
            Assert.Contains("== Travel ==", Do("row 3", "OK"));
            AddReceipt("Kedai", "12.50", "tap LoadImage", DataFile("receipt.png"));
            screen = Do("back");
            Assert.Contains("3. Travel | 1 receipts | Total Amount: 12.50", screen);
            // Searching by amount finds the group holding the 12.50 receipt and numbers the
            // results again from 1.
            screen = Do("search 12.5");
            Assert.Contains("1. Travel |", screen);
            Assert.DoesNotContain("Office", screen);
            // "off" matches Office but not Travel, which shows that the search is a
            // case-insensitive partial match on group names.
            Assert.DoesNotContain("Travel", Do("search off"));
            // An empty search brings back the full list for the rename step.
            Do("search ");

            // Rows are addressed by their number in the list, and holding a row opens its context
            // action.
            Assert.Contains("3. Trips | 1 receipts", Do("hold 3 Edit", "type InputExpenseGroupName Trips", "tap check.webp"));
            // The receipt's stored group name follows the rename, so receipts refer to their group
            // by name.
            Assert.Equal("Trips", Scalar<string>("SELECT ExpenseGroupName FROM ExpenseEntry"));
            // The image path is kept so the test can check that deleting the group removes the
            // file.
            string image = Scalar<string>("SELECT ImageReference FROM ExpenseEntry");
            Assert.True(File.Exists(image));

            Assert.Contains("alert \"Delete Group\": Are you sure", Do("hold 3 Delete"));
            screen = Do("Yes");
            Assert.DoesNotContain("Trips", screen);
            Assert.Equal(0, Scalar<int>("SELECT COUNT(*) FROM ExpenseEntry"));
            // Deleting the group removed both its receipt rows and the stored image file.
            Assert.False(File.Exists(image));
        }

        [Fact]
        public void ReceiptsAreEnteredSearchedEditedAndDeleted()
        {
            string screen = Do("tap Receipts");
            Assert.Contains("== Default Group ==", screen);
            Assert.Contains("alert \"Receipt Entry\": Tap \"+\" to enter a receipt", screen);
            screen = Do("OK", "tap +");
            // A new receipt starts with empty amount and tax fields, not with zeros.
            Assert.Contains("entry InputAmount: \n", screen);
            Assert.Contains("entry InputGstVat: \n", screen);
            // Seven categories are seeded, listed alphabetically, with the add entry last. This
            // count of seven is also asserted in a later test.
            Assert.Contains("[Entertainment | Meals | Newspaper | No Category | Parking | Stationeries | Transportation | + (Add Category)]", screen);
            Do("back", "OK");
            AddReceipt("Kedai Maju", "12.50", "type InputGstVat 0.71", "pick InputExpenseCategoryPickList Meals", "date InputDate 2024-03-12", "type InputNotes lunch");
            screen = AddReceipt("Grab", "20");
            // The entered date 2024-03-12 is listed in month/day/year order.
            Assert.Contains("1. Kedai Maju | 03/12/2024", screen);
            Assert.Contains("2. Grab |", screen);
            // Receipt IDs start at 0 and rise in order of entry.
            Assert.Equal(new[] { 0, 1 }, Query<ExpenseID>("SELECT ID FROM ExpenseEntry ORDER BY ID").ConvertAll(e => e.ID));
            // A search can match the month name of a receipt's date, its tax amount, or,
            // case-insensitively, its merchant.
            Assert.DoesNotContain("Grab", Do("search march"));
            Assert.DoesNotContain("Grab", Do("search 0.71"));
            Assert.DoesNotContain("Kedai", Do("search grab"));
            Do("search ");

            screen = Do("row 1");
            Assert.Contains("entry InputAmount: 12.5", screen);
            Assert.Contains("picker InputExpenseCategoryPickList: Meals", screen);
            // Only the amount is changed. The checks below confirm that category and notes are
            // kept.
            Do("type InputAmount 15", "tap check.webp");
            var kedai = Query<ExpenseEntry>("SELECT * FROM ExpenseEntry WHERE ID = 0")[0];
            Assert.Equal(15, kedai.Amount);
            Assert.Equal("Meals", kedai.Category);
            Assert.Equal("lunch", kedai.Notes);

            // Answering No keeps both receipts.
            Do("hold 2 Delete", "No");
            Assert.Equal(2, Scalar<int>("SELECT COUNT(*) FROM ExpenseEntry"));
            Assert.DoesNotContain("Grab", Do("hold 2 Delete", "Yes"));
            screen = Do("back");
            Assert.Contains("1. Default Group | 1 receipts | Total Amount: 15.00", screen);
            Assert.Contains("Your receipts have been stored in \"Default Group\"", screen);
        }

        [Fact]
        public void CategoriesAreAddedPickedRenamedAndDeleted()
        {
            Do("tap Receipts", "OK", "tap +", "type InputMerchant Shell");
            // Choosing the add entry in the picker opens the Categories page from the receipt
            // form.
            Assert.Contains("== Categories ==", Do("pick InputExpenseCategoryPickList + (Add Category)"));
            string screen = Do("tap plus.webp", "type InputExpenseCategoryName Fuel", "tap check.webp");
            // The new category is placed in alphabetical order among the seeded ones.
            Assert.Contains("1. Entertainment\n2. Fuel\n3. Meals", screen);
            screen = Do("search fu");
            Assert.Contains("1. Fuel", screen);
            Assert.DoesNotContain("Meals", screen);
            // Picking a row returns to the receipt form with that category selected.
            Assert.Contains("picker InputExpenseCategoryPickList: Fuel", Do("row 1"));
            Do("tap check.webp");
            Assert.Equal("Fuel", Scalar<string>("SELECT Category FROM ExpenseEntry"));
            // The highest category ID the test expects after Fuel is added.
            Assert.Equal(8, DataManager.GetMaxID("ExpenseCategory").Result);

            Do("row 1", "pick InputExpenseCategoryPickList + (Add Category)");
            // Renaming the category also updates the Category value of the receipt that uses it.
            Do("hold 2 Edit", "type InputExpenseCategoryName Petrol", "tap check.webp");
            Assert.Equal("Petrol", Scalar<string>("SELECT Category FROM ExpenseEntry"));
            // Row 6 is now Petrol, and deleting it is refused while a receipt still uses it.
            Assert.Contains("alert \"Delete\": Unable to delete selected Category as it is being used.", Do("hold 6 Delete", "Yes"));
            Do("OK");
            Assert.Contains("picker InputExpenseCategoryPickList: Petrol", Do("back"));
            // Deletes the only receipt using Petrol, then opens a new receipt to get back to the
            // Categories page, where Petrol can now be deleted.
            Do("back", "hold 1 Delete", "Yes", "tap +", "pick InputExpenseCategoryPickList + (Add Category)");
            Assert.DoesNotContain("Petrol", Do("hold 6 Delete", "Yes"));
            Assert.Equal(0, Scalar<int>("SELECT COUNT(*) FROM ExpenseCategory WHERE ExpenseCategoryName = 'Petrol'"));
        }

        [Fact]
        public void GroupNamesAreCheckedAndDefaultGroupIsProtected()
        {
            Do("tap Receipt Groups", "OK");
            AddGroup("Office");
            Do("tap plus.webp");
            // Each invalid name raises its own alert, and OK dismisses it so the next name is
            // typed into the same form. A lone space counts as empty.
            foreach (var (name, message) in new[] {
                (" ", "Group Name cannot be left empty."),
                ("Default Group", "Default Group is internally assigned and cannot be changed."),
                ("Bob's", "Apostrophe(') is not allowed."),
                ("Office", "Office already exists.") })
            {
                Assert.Contains("alert \"Group\": " + message, Do("type InputExpenseGroupName " + name, "tap check.webp"));
                Do("OK");
            }
            Do("back");
            // None of the rejected names was stored, so only Default Group and Office exist.
            Assert.Equal(2, Scalar<int>("SELECT COUNT(*) FROM ExpenseGroup"));
            Assert.Contains("alert \"Edit Group\": Default Group cannot be edited.", Do("hold 1 Edit"));
            Assert.Contains("alert \"Delete Group\": Default Group cannot be deleted.", Do("OK", "hold 1 Delete"));
            // An ordinary group can still be edited, and the notes change is saved to its row.
            Do("OK", "hold 2 Edit", "type InputNotes desk", "tap check.webp");
            Assert.Equal("desk", Scalar<string>("SELECT Notes FROM ExpenseGroup WHERE ExpenseGroupName = 'Office'"));
        }

        [Fact]
        public void CategoryNamesAreCheckedAndNoCategoryIsProtected()
        {
            Do("tap Receipts", "OK", "tap +", "pick InputExpenseCategoryPickList + (Add Category)");
            // In the seeded alphabetical list, row 4 is No Category.
            Assert.Contains("alert \"Edit Category\": No Category entry cannot be edited.", Do("hold 4 Edit"));
            Assert.Contains("alert \"Delete Category\": No Category entry cannot be deleted.", Do("OK", "hold 4 Delete"));
            Do("OK", "tap plus.webp");
            foreach (var (name, message) in new[] {
                (" ", "Category Name cannot be left empty."),
                ("Pet'rol", "Apostrophe(') is not allowed."),
                ("Meals", "Meals already exists.") })
            {
                Assert.Contains("alert \"Category\": " + message, Do("type InputExpenseCategoryName " + name, "tap check.webp"));
                Do("OK");
            }
            // Still seven categories, so no rejected name was inserted.
            Assert.Equal(7, Scalar<int>("SELECT COUNT(*) FROM ExpenseCategory"));
        }

        [Fact]
        public void CountsAndTotalsFollowReceiptsAcrossGroups()
        {
            Do("tap Receipt Groups", "OK");
            AddGroup("Travel");
            AddGroup("Office");
            // Opens row 2, Travel, and dismisses its alert, so the next receipts go into that
            // group.
            Do("row 2", "OK");
            AddReceipt("Grab", "20");
            // A blank tax field is stored as 0, as the assertion below checks.
            AddReceipt("Taxi", "7.25", "type InputGstVat ");
            AddReceipt("Printer", "30", "pick InputExpenseGroupNamePickList Office");
            // Grab is moved to Office and its amount cleared, which stores 0.
            Do("row 1", "pick InputExpenseGroupNamePickList Office", "type InputAmount ", "tap check.webp");
            Assert.Equal(0, Scalar<double>("SELECT Amount FROM ExpenseEntry WHERE Merchant = 'Grab'"));
            Assert.Equal(0, Scalar<double>("SELECT GstVat FROM ExpenseEntry WHERE Merchant = 'Taxi'"));
            string screen = Do("back");
            Assert.Contains("2. Travel | 1 receipts | Total Amount: 7.25", screen);
            // Office counts Printer 30 + Grab 0, which is 2 receipts totalling 30.00, while Travel
            // keeps only Taxi at 7.25.
            Assert.Contains("3. Office | 2 receipts | Total Amount: 30.00", screen);
            screen = Do("row 2", "hold 1 Delete", "Yes", "back");
            // Deleting Travel's only receipt brings its count and total back to zero.
            Assert.Contains("2. Travel | 0 receipts | Total Amount: 0.00", screen);
        }
    }
}
