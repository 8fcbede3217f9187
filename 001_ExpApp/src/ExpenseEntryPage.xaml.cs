/*
 * Shows the expense entries of the currently selected group and runs the actions that work on that
 * group: batch receipt extraction, export, group image import, and adding, editing and deleting
 * entries. The group name and most cross-page flags live in static DataManager state, which
 * OnAppearing reads each time the page becomes visible before loading the group's entries into
 * _expenseEntryList. The list view always shows DataManager.SearchExpenseEntries applied to that
 * cached list, so searching filters without a database query. Batch extraction first calls
 * GetScanCredits to sign the user in silently and load or create their credit record, then runs
 * OCR per entry image and writes the parsed fields back with SQL updates.
 */
using Microsoft.Identity.Client;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xamarin.Essentials;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ExpApp
{
    public partial class ExpenseEntryPage : ContentPage
    {
        /// <summary>
        /// Cached entries of the current group, loaded in OnAppearing and reloaded after extraction
        /// and delete; extraction and export work on this whole list, not on the filtered view the
        /// search box produces.
        /// </summary>
        private List<ExpenseEntry> _expenseEntryList;

        public ExpenseEntryPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// One flag drives enabled, visible and running together so the spinner is never
        /// half-shown; the status text is set whatever the flag, which is why callers pass
        /// String.Empty when hiding it.
        /// </summary>
        private void ToggleRunningIndicator(bool state, String currentActivity)
        {
            RunningIndicator.IsEnabled = state;
            RunningIndicator.IsVisible = state;
            RunningIndicator.IsRunning = state;
            CurrentActivityDisplay.Text = currentActivity;

        }
        /// <summary>
        /// Runs on every appearance, including when a pushed page such as the detail, import or
        /// settings page is popped, so each step re-reads shared DataManager state instead of
        /// relying on the constructor.
        /// </summary>
        protected override async void OnAppearing()
        {

            Title = DataManager.ExpenseGroupName;

            // Other pages record image paths they replaced; evicting those paths from every
            // FFImageLoading cache layer makes the list load the new files instead of stale
            // thumbnails, and clearing the list afterwards keeps the work from repeating on the
            // next appearance.
            if (DataManager.UpdatedImageReferenceList.Count > 0)
            {
                foreach (string updatedImageRef in DataManager.UpdatedImageReferenceList)
                {
                    if (!String.IsNullOrEmpty(updatedImageRef))
                    {
                        try
                        {
                            // A failed invalidation is ignored so one bad path does not stop the
                            // rest of the loop or the page load.
                            await FFImageLoading.Forms.CachedImage.InvalidateCache(updatedImageRef, FFImageLoading.Cache.CacheType.All, true);
                        }
                        catch
                        {
                            // Don't do anything - wait for the next relaunch
                        }
                    }
                }
                DataManager.UpdatedImageReferenceList.Clear();
            }

            // Only on a launch from the menu does the default-group query (first argument true,
            // empty group name) decide whether DataManager.FirstEntry is set; resetting the flag
            // limits this check to once per menu launch.
            if (DataManager.LaunchEntryFromMenu)
            {
                var defaultExpenseEntryList = await DataManager.QueryExpenseEntryByGroup(
                    true,
                    String.Empty);
                if (defaultExpenseEntryList == null || defaultExpenseEntryList.Count == 0)
                {
                    DataManager.FirstEntry = true;
                }
                DataManager.LaunchEntryFromMenu = false;
            }

            var expenseEntryList = await DataManager.QueryExpenseEntryByGroup(
               false,
               DataManager.ExpenseGroupName);

            _expenseEntryList = expenseEntryList;
            // A null search text presents the cached list unfiltered.
            ExpenseList.ItemsSource = DataManager.SearchExpenseEntries(null, _expenseEntryList);

            // A null or empty list gets a usage hint; the page still continues, and the reminder
            // block below is skipped for a null list but runs for an empty one.
            if (_expenseEntryList == null || _expenseEntryList.Count == 0)
            {
                await DisplayAlert("Receipt Entry", @"Tap ""+"" to enter a receipt or ""Group Import"" to import multiple receipt images.", "OK");
            }

            DateTime exportReminderDate = DateTime.MinValue;
            DateTime todayDate;

            if (_expenseEntryList != null)
            {
                // Today is formatted as MM/dd/yyyy and parsed back with en-US rules so it is a
                // date-only value in the same form as the stored reminder date, which is written
                // from this same string further down.
                string todayDate_str = DateTime.Today.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                todayDate = await Task.Run(() => DateTime.Parse(todayDate_str, CultureInfo.CreateSpecificCulture("en-US")));

                string exportReminderDate_str = await ParameterDataHelper.GetParameterData(
                   ExpAppDefaults.ExportReminderDateAttribute);

                // With no stored reminder date the variable simply holds today; that case is
                // decided by the empty-string branch below, not by the date comparison.
                exportReminderDate = todayDate;
                if (exportReminderDate_str != String.Empty)
                {
                    exportReminderDate = await Task.Run(() => DateTime.Parse(exportReminderDate_str, CultureInfo.CreateSpecificCulture("en-US")));
                }

                // The reminder toast appears only when the session flag is set, the group holds
                // more than ExportReminderThreshold entries, and either no reminder date is stored
                // or today is later than the stored one. For example, a date stored earlier today
                // fails todayDate > exportReminderDate, so the toast fires at most once per day;
                // after showing, today is stored and the session flag is cleared.
                if (DataManager.DisplayExportMessage == true)
                {
                    if (_expenseEntryList.Count > ExpAppDefaults.ExportReminderThreshold)
                    {
                        if (exportReminderDate_str == String.Empty)
                        {
                            DependencyService.Get<IToastAlert>().DisplayToastAlert(MessageHelper.ExportReminderMessage, true);
                            await ParameterDataHelper.UpdateParameterData(ExpAppDefaults.ExportReminderDateAttribute, todayDate_str);
                            DataManager.DisplayExportMessage = false;
                        }
                        else
                        {
                            if (todayDate > exportReminderDate)
                            {
                                DependencyService.Get<IToastAlert>().DisplayToastAlert(MessageHelper.ExportReminderMessage, true);
                                await ParameterDataHelper.UpdateParameterData(ExpAppDefaults.ExportReminderDateAttribute, todayDate_str);
                                DataManager.DisplayExportMessage = false;
                            }
                        }
                    }
                }
            }

            base.OnAppearing();
        }

        /// <summary>
        /// Filters the full cached list on each keystroke, so deleting the search text restores
        /// every entry.
        /// </summary>
        private void Handle_SearchTextChanged(object sender, Xamarin.Forms.TextChangedEventArgs e)
        {
            ExpenseList.ItemsSource = DataManager.SearchExpenseEntries(e.NewTextValue, _expenseEntryList);
        }

        /// <summary>
        /// Makes sure the user is signed in and registered, then returns their credit record. It
        /// returns null when the token's claims cannot be read, when the user is not signed in
        /// (after opening the account page), or when registration or the final lookup fails; it
        /// returns a record whose UserID equals AuthManager.DataOpsErrorString when the user
        /// service reported an error; otherwise the freshly read record. Callers must check both
        /// null and the error marker.
        /// </summary>
        async Task<RegisteredUser> GetScanCredits()
        {
            AuthManager.ClaimRecord authClaim = null;

            Boolean signedIn = true;
            RegisteredUser registeredUser = null;

            try
            {
                ToggleRunningIndicator(true, MessageHelper.AuthenticationCheckMsg);
                // Uses the first cached MSAL account for a silent token; any exception here, such
                // as no usable cached account or token, is treated as not signed in rather than
                // surfaced.
                IEnumerable<IAccount> accounts = await AuthManager.AuthenticationClient.GetAccountsAsync();
                AuthManager.MSALAuthResult = await AuthManager.AuthenticationClient.AcquireTokenSilent(AuthManager.Scopes, accounts.FirstOrDefault()).ExecuteAsync();
                authClaim = AuthManager.GetClaimRecord(AuthManager.MSALAuthResult);


                // A token whose claims cannot be read ends the flow with null without going to the
                // login page.
                if (authClaim == null)
                {
                    ToggleRunningIndicator(false, String.Empty);
                    await DisplayAlert("Extraction", "BridaVel encountered an error. Please try again.", "OK");
                    return registeredUser;
                }
                else
                {
                    ToggleRunningIndicator(false, String.Empty);
                }
            }
            catch
            {
                signedIn = false;
            }

            // LoginNotFromMenu tells the account page how it was opened; null is returned so the
            // caller stops and extraction must be started again after signing in.
            if (!signedIn)
            {
                ToggleRunningIndicator(false, String.Empty);
                await DisplayAlert("Login", MessageHelper.NotLoggedInMessage, "OK");
                DataManager.LoginNotFromMenu = true;
                await Navigation.PushAsync(new UserAccount());
                return registeredUser;
            }

            if (authClaim != null)
            {
                var authId = authClaim.AuthId;
                var authEmail = authClaim.AuthEmail;
                var identityProvider = authClaim.IdentityProvider;

                ToggleRunningIndicator(true, MessageHelper.RegistrationCheckMsg);

                // This first lookup tells an existing user from a new one; a null result means not
                // registered.
                registeredUser = await DataManager.UserManager.GetRegisteredUserAsync(authId);

                ToggleRunningIndicator(false, String.Empty);

                if (registeredUser != null)
                {
                    if (registeredUser.UserID == AuthManager.DataOpsErrorString)
                    {
                        await DisplayAlert("Login", "BridaVel encountered an error. Please try again.", "OK");
                        AuthManager.AuthenticatedUserName = authClaim.AuthName;
                        return registeredUser;
                    }
                }
                else
                {
                    // A new user record is built with zero total and used credits and today's
                    // subscription start; the record is read again after saving, so the caller
                    // sees the stored counts rather than these.
                    registeredUser = new RegisteredUser
                    {
                        Id = null,
                        UserID = authId,
                        UserEmail = authEmail,
                        IdentityProvider = identityProvider,
                        TotalScanCredits = 0,
                        UsedScanCredits = 0,
                        SubscriptionStartDate = DateTime.Today
                    };

                    ToggleRunningIndicator(true, "Saving registration...");
                    // The true argument marks this as a new registration; a failed save yields
                    // null.
                    bool isSuccessRegister = await DataManager.UserManager.SaveRegisteredUserAsync(registeredUser, true, authClaim);
                    ToggleRunningIndicator(false, String.Empty);

                    if (!isSuccessRegister)
                    {
                        await DisplayAlert("Extraction", "Registration failed. Please try again.", "OK");
                        AuthManager.AuthenticatedUserName = authClaim.AuthName;
                        registeredUser = null;
                        return registeredUser;
                    }

                    await DisplayAlert("Register", "You have been registered on BridaVel as " + authClaim.IdentityProvider + " user " + authClaim.AuthName + ".", "OK");
                    AuthManager.AuthenticatedUserName = authClaim.AuthName;
                }

                ToggleRunningIndicator(true, "Retreiving Extraction Credits...");

                // Reading again after registration or lookup gives the caller the stored credit
                // counts, not the locally built object.
                registeredUser = await DataManager.UserManager.GetRegisteredUserAsync(authId);

                ToggleRunningIndicator(false, String.Empty);

                if (registeredUser != null)
                {
                    if (registeredUser.UserID == AuthManager.DataOpsErrorString)
                    {
                        await DisplayAlert("Extraction", "BridaVel encountered an error. Please try again.", "OK");
                        AuthManager.AuthenticatedUserName = authClaim.AuthName;
                        return registeredUser;
                    }
                }
                else
                {
                    await DisplayAlert("Extraction", "BridaVel encountered an error. Please try again.", "OK");
                    AuthManager.AuthenticatedUserName = authClaim.AuthName;
                    return registeredUser;
                }
            }
            return registeredUser;
        }

        /// <summary>
        /// Batch extraction for every cached entry of the group. Gates run in order: pending
        /// payment, country setting, non-empty list, sign-in and credit record; any failing gate
        /// returns before the screen is kept on or the progress indicator is shown.
        /// </summary>
        private async void Handle_ScanActivated(object sender, EventArgs e)
        {
            try
            {
                // Analytics failures are swallowed so they never block the action.
                DependencyService.Get<IFirebaseAnalyticsHelper>().SendEvent("LaunchGroupExtraction");
            }
            catch
            {

            }

            // The purchase status is checked only when a product ID is stored; a pending payment
            // blocks extraction.
            var iapProductId = await ParameterDataHelper.GetParameterData(ExpAppDefaults.IAPProductIDAttribute);
            if (iapProductId != String.Empty)
            {
                PurchaseHelper purchaseHelper = new PurchaseHelper();

                string status = await purchaseHelper.CheckPurchaseStatus(iapProductId);
                if (status == PurchaseHelper.PaymentPendingAtt)
                {
                    await DisplayAlert("Payment", MessageHelper.PaymentPendingMessage, "OK");
                    return;
                }
            }

            var receiptCountry = ExpAppDefaults.ReceiptCountryValue;

            // A country equal to the default ReceiptCountryValue is treated as not chosen and
            // sends the user to settings; any other value must be confirmed by the user before
            // extraction goes on.
            receiptCountry = await EntryParser.GetReceiptCountry();
            if (receiptCountry == ExpAppDefaults.ReceiptCountryValue)
            {
                await DisplayAlert("Extraction Settings", MessageHelper.CountrySpecificSettingsMsg, "OK");
                await Navigation.PushAsync(new ReceiptSettings());
                return;
            }
            else
            {
                var isSame = await DisplayAlert("Extraction", "Your country-specific setting is " + receiptCountry + ". Is it correct?", "Yes", "No");

                if (!isSame)
                {
                    await DisplayAlert("Extraction Settings", MessageHelper.CountrySpecificSettingsMsg, "OK");
                    await Navigation.PushAsync(new ReceiptSettings());
                    return;
                }
            }

            var expenseEntryList = _expenseEntryList;

            if (expenseEntryList == null || expenseEntryList.Count() == 0)
            {
                await DisplayAlert("Expenses", "No entries found.", "OK");
                return;
            }

            // Kept for its group name, which is used after the loop to update the group's entry
            // count.
            ExpenseEntry firstExpenseEntry = expenseEntryList.First();

            await DisplayAlert("Extraction", MessageHelper.ExtractionPerformanceMessage, "OK");

            RegisteredUser registeredUser = null;
            registeredUser = await GetScanCredits();


            if (registeredUser == null)
            {
                return;
            }

            if (registeredUser.UserID == AuthManager.DataOpsErrorString)
            {
                return;
            }

            // One credit is spent per successful OCR. Example: TotalScanCredits 10 and
            // UsedScanCredits 4 give a balance of 6; with 8 entries the shortfall prompt appears.
            int total_count = expenseEntryList.Count();
            int usedScanCredits = registeredUser.UsedScanCredits;
            int balanceScanCredits = registeredUser.TotalScanCredits - usedScanCredits;

            // Declining the purchase offer does not cancel: the loop below processes entries until
            // the balance reaches zero and then stops with an alert.
            if (total_count > balanceScanCredits)
            {
                var isRedeem = await DisplayAlert("Extraction",
                        "No. of Entries : " + total_count.ToString() + ", Available Extraction Credits : " + balanceScanCredits.ToString() + @". Insufficient credits to extract from all the receipts. Would you like to purchase additional Extraction Credits?", "Yes", "No");

                if (isRedeem == true)
                {
                    await Navigation.PushAsync(new ScanCredits(registeredUser.UserID, AuthManager.AuthenticatedUserName));
                    return;
                }
            }
            // Accuracy : Disable screen saver during extraction
            DeviceDisplay.KeepScreenOn = true;

            ToggleRunningIndicator(true, "Initiating batch Extraction...");

            AuthManager.ClaimRecord claimRecord;

            // One-based counter shown in the progress text; it advances for every entry, including
            // skipped ones, so the numbers match positions in the cached list.
            int expenseEntryCount = 1;

            // Starts holding the error marker and is replaced by each OCR call's result.
            CognitiveServicesHelper.CompVisionResult compVisionResult = new CognitiveServicesHelper.CompVisionResult { TextResult = AuthManager.DataOpsErrorString };

            foreach (ExpenseEntry expenseEntry in expenseEntryList)
            {
                // Checked before each entry, so with a balance of 6 the loop stops at the first
                // entry reached after six successful extractions.
                if (balanceScanCredits <= 0)
                {
                    await DisplayAlert("Extraction", "No more Extraction Credits.", "OK");
                    break;
                }

                // Entries with no image reference or a missing image file are skipped without
                // using a credit.
                if (!String.IsNullOrEmpty(expenseEntry.ImageReference))
                {
                    string imagePath = expenseEntry.ImageReference;

                    if (File.Exists(imagePath))
                    {
                        string content = String.Empty;

                        CurrentActivityDisplay.Text = "Performing extraction for entry " + expenseEntryCount.ToString() + "...";

                        compVisionResult.TextResult = AuthManager.DataOpsErrorString;

                        compVisionResult = await CognitiveServicesHelper.MakeOCRRequest(imagePath);
                        // A failed OCR call leaves the entry unchanged in the database and costs
                        // no credit.
                        if (compVisionResult.TextResult != AuthManager.DataOpsErrorString)
                        {
                            content = compVisionResult.TextResult;

                            CurrentActivityDisplay.Text = "Extracting from entry " + expenseEntryCount.ToString() + "...";

                            TransactionDate transactionDate = null;
                            transactionDate = await EntryParser.ParseAndExtractDateV3(content);
                            // Falls back to today when no date is parsed from the receipt text.
                            DateTime extractedDate = DateTime.Today;

                            if (transactionDate != null)
                            {
                                extractedDate = new DateTime(transactionDate.TransactionYear, transactionDate.TransactionMonth, transactionDate.TransactionDay);
                            }


                            MerchantName merchantName = null;
                            merchantName = await EntryParser.ParseAndExtractAttributeMerchant(compVisionResult);
                            string extractedMerchant = String.Empty;
                            if (merchantName != null)
                            {
                                // The three merchant words are joined with single spaces; empty
                                // words still leave their separating spaces.
                                extractedMerchant = merchantName.Word1 + " " + merchantName.Word2 + " " + merchantName.Word3;
                            }

                            string extractedAmount = String.Empty;
                            double extractedAmountDouble = 0.00;
                            // An empty string means no amount was found, so the amount stays 0.00;
                            // the parsed amount is then passed to tax extraction.
                            extractedAmount = await EntryParser.RunParseAndExtractAmount(compVisionResult);
                            if (extractedAmount != String.Empty)
                            {
                                extractedAmountDouble = Convert.ToDouble(extractedAmount);
                            }

                            string extractedGstVat = String.Empty;
                            double extractedGstVatDouble = 0.00;
                            // An empty tax result leaves the tax at 0.00.
                            extractedGstVat = await EntryParser.RunParseAndExtractTax(compVisionResult, extractedAmountDouble);
                            if (extractedGstVat != String.Empty)
                            {
                                extractedGstVatDouble = Convert.ToDouble(extractedGstVat);
                            }

                            string sql1 = @"UPDATE ExpenseEntry SET ExpenseDate = ?, Merchant = ?, Amount = ?, GstVat = ? WHERE ID = ? ";

                            // The parameterized update overwrites this entry's date, merchant,
                            // amount and tax by ID with whatever was extracted, including the
                            // fallbacks of today, empty merchant and zero values; category and
                            // image reference are left untouched.
                            await DataManager.DatabaseConnection.ExecuteAsync(
                              sql1, 
                              extractedDate, 
                              extractedMerchant, 
                              extractedAmountDouble, 
                              extractedGstVatDouble,
                              expenseEntry.ID);

                            // Decrement Scan counter if image processed
                            if (content != AuthManager.DataOpsErrorString)
                            {
                                // Used credits are tracked locally and the balance recomputed from
                                // the total after each success; the record is saved once after the
                                // loop.
                                usedScanCredits = usedScanCredits + 1;
                                balanceScanCredits = registeredUser.TotalScanCredits - usedScanCredits;
                            }

                        }
                    }
                }
                expenseEntryCount = expenseEntryCount + 1;
            }

            // Used credits are written back in a single save, with a ClaimRecord marking an
            // existing user.
            registeredUser.UsedScanCredits = usedScanCredits;
            ToggleRunningIndicator(true, "Updating your Extraction credits...");
            claimRecord = new AuthManager.ClaimRecord { NewUser = false };
            await DataManager.UserManager.SaveRegisteredUserAsync(registeredUser, false, claimRecord);

            // Refreshes the stored entry count for the group of the first entry.
            await DataManager.UpdateExpenseEntryCount(firstExpenseEntry.ExpenseGroupName);

            ToggleRunningIndicator(false, String.Empty);
            // The screen-on request is released after the loop, including when the loop ended
            // early because credits ran out.
            DeviceDisplay.KeepScreenOn = false;

            // Re-query so the list shows the values just written by the update statements; the
            // view is shown unfiltered.
            _expenseEntryList = await DataManager.QueryExpenseEntryByGroup(
            false,
            DataManager.ExpenseGroupName);

            ExpenseList.ItemsSource = DataManager.SearchExpenseEntries(null, _expenseEntryList);

            // Reports the balance computed locally during the loop.
            await DisplayAlert("Extraction", "Remaining Extraction Credits : " + balanceScanCredits.ToString() + ". Please check populated entries.", "OK");
        }

        /// <summary>
        /// Builds output files for the whole cached group in the format the user picks, then hands
        /// them to the platform share service.
        /// </summary>
        private async void Handle_ExportActivated(object sender, EventArgs e)
        {
            try
            {
                DependencyService.Get<IFirebaseAnalyticsHelper>().SendEvent("LaunchGroupExport");
            }
            catch
            {

            }

            var expenseEntryList = _expenseEntryList;

            if (expenseEntryList == null || expenseEntryList.Count() == 0)
            {
                await DisplayAlert("Expenses", "No entries found.", "OK");
                return;
            }

            ExpenseEntry firstExpenseEntry = expenseEntryList.First();

            // All three file names share a stem made from the first entry's group name with
            // non-word characters removed and ExpApp_ prefixed; for a group "Trip 1!" the files
            // are ExpApp_Trip1.csv, .zip and .pdf in the device folder.
            string groupNamePlain = Regex.Replace(firstExpenseEntry.ExpenseGroupName, @"\W", "");
            string fileNameStem = "ExpApp_" + Regex.Replace(groupNamePlain, @"\s", "-");

            string exportTextFilePath = Path.Combine(DataManager.DeviceFolderName, fileNameStem + ".csv");
            string exportZipFilePath = Path.Combine(DataManager.DeviceFolderName, fileNameStem + ".zip");
            string exportPDFFilePath = Path.Combine(DataManager.DeviceFolderName, fileNameStem + ".pdf");

            String activityDisplayMessage = "";
            string outputOption = "";

            String action;
            // Cancel, the empty-string destruction button and a null or empty result from
            // dismissing the sheet all end the action.
            action = await DisplayActionSheet("Select an Export Option", "Cancel", "",
                DataManager.OutputFileType["CSV"],
                DataManager.OutputFileType["CSVZIP"],
                DataManager.OutputFileType["CSVPDF"]);
            if (action == "Cancel" || string.IsNullOrEmpty(action))
            {
                return;
            }
            // The chosen label is mapped back to its key, which is passed to both the create and
            // share calls; all three paths are passed whatever the option.
            if (action == DataManager.OutputFileType["CSV"])
            {
                activityDisplayMessage = "Generating CSV for...." + firstExpenseEntry.ExpenseGroupName + "....";
                outputOption = "CSV";
            }
            else if (action == DataManager.OutputFileType["CSVZIP"])
            {
                activityDisplayMessage = "Generating Zip of CSV and receipt images for " + firstExpenseEntry.ExpenseGroupName + "....";
                outputOption = "CSVZIP";
            }
            else if (action == DataManager.OutputFileType["CSVPDF"])
            {
                activityDisplayMessage = "Generating CSV and receipt images on PDFs for " + firstExpenseEntry.ExpenseGroupName + "....";
                outputOption = "CSVPDF";
            }
            Boolean status = true;
            string errorMessage = string.Empty;

            ToggleRunningIndicator(true, activityDisplayMessage);
            // CreateOutputFiles runs on a worker thread so the spinner keeps animating; its out
            // values land in the captured status and errorMessage variables, which are read only
            // after the await completes.
            await Task.Run(() =>
            {
                DependencyService.Get<IShare>().CreateOutputFiles(
                    expenseEntryList,
                    exportTextFilePath,
                    exportZipFilePath,
                    exportPDFFilePath,
                    outputOption,
                    out status,
                    out errorMessage);
            });

            ToggleRunningIndicator(false, String.Empty);
            // On failure the message from the share service is shown and sharing is skipped.
            if (status == false)
            {
                await DisplayAlert("Export", errorMessage, "OK");
                return;
            }

            // Sharing receives the same paths and option used to create the files.
            await Task.Run(() =>
            {
                DependencyService.Get<IShare>().ShareFile(
                    exportTextFilePath,
                    exportZipFilePath,
                    exportPDFFilePath,
                    outputOption);
            });

            try
            {
                DependencyService.Get<IFirebaseAnalyticsHelper>().SendEvent("GroupExportCompleted");
            }
            catch
            {

            }
        }

        private async void Handle_GroupImportActivated(object sender, EventArgs e)
        {
            try
            {
                DependencyService.Get<IFirebaseAnalyticsHelper>().SendEvent("LaunchGroupImport");
            }
            catch
            {

            }

            // Clears the pick-list selection flag before opening the import page for the current
            // group.
            DataManager.PickListItemSelected = false;
            await Navigation.PushAsync(new GroupImport(DataManager.ExpenseGroupName));
        }

        private async void Handle_PlusActivated(object sender, EventArgs e)
        {
            try
            {
                DependencyService.Get<IFirebaseAnalyticsHelper>().SendEvent("AddExpenseEntry");
            }
            catch
            {

            }

            // New entry defaults: current group, today's date, empty text fields, zero amounts and
            // no image; nothing is saved here.
            ExpenseEntry expenseEntry = new ExpenseEntry
            {
                ExpenseGroupName = DataManager.ExpenseGroupName,
                ImageReference = String.Empty,
                ExpenseDate = DateTime.Today,
                Merchant = String.Empty,
                Category = String.Empty,
                Amount = 0.00,
                GstVat = 0.00
            };

            // Marks the detail page's record as new and clears any staged extraction file name.
            DataManager.ExpenseEntryNewRecord = true;
            DataManager.ExtractedStagingFileName = null;

            await Navigation.PushAsync(new ExpenseDetailPage(expenseEntry));
        }


        private async void Handle_DeleteClicked(object sender, EventArgs e)
        {
            // The context-menu item's CommandParameter carries the entry of its row.
            var mi = (MenuItem)sender;
            var expenseEntry = (ExpenseEntry)mi.CommandParameter;

            DataManager.ExpenseEntryNewRecord = false;

            // Nothing is deleted unless the user confirms.
            var ok = await DisplayAlert("Delete Entry", MessageHelper.ConfirmationMessage, "Yes", "No");

            if (ok == true)
            {
                string sql1 = @"DELETE FROM ExpenseEntry WHERE ID = ? ";
                // The row is deleted first, then its image file, then that path's cache entries so
                // a stale cached image is not shown.
                await DataManager.DatabaseConnection.ExecuteAsync(sql1, expenseEntry.ID);

                // Remove image file and refresh _expenseEntryList
                string imageFileName = "ExpAppImage_" + expenseEntry.ID.ToString() + ".jpg";
                string filePath = expenseEntry.ImageReference;
                if (!String.IsNullOrEmpty(filePath))
                {
                    // Image removal runs only when a path is stored on the entry.
                    File.Delete(filePath);

                    try
                    {
                        // Invalidate from cache
                        await FFImageLoading.Forms.CachedImage.InvalidateCache(filePath, FFImageLoading.Cache.CacheType.All, true);
                    }
                    catch
                    {
                        // Don't do anything - wait for the next relaunch
                    }
                }

                // Reload from the database so the deleted row disappears; the list is shown
                // unfiltered and the group's stored entry count is updated to match.
                string sql = @"SELECT * FROM ExpenseEntry WHERE ExpenseGroupName = ?";

                _expenseEntryList = await DataManager.DatabaseConnection.QueryAsync<ExpenseEntry>(sql, DataManager.ExpenseGroupName);

                ExpenseList.ItemsSource = DataManager.SearchExpenseEntries(null, _expenseEntryList);

                await DataManager.UpdateExpenseEntryCount(DataManager.ExpenseGroupName);
            }
        }

        private void Handle_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            var item = e.SelectedItem;
        }

        /// <summary>
        /// Opens the tapped entry for editing, recording its ID in DataManager and flagging it as
        /// an existing record with no staged extraction file.
        /// </summary>
        private async void Handle_ExpenseListItemTapped(object sender, ItemTappedEventArgs e)
        {
            var expenseEntry = e.Item as ExpenseEntry;

            DataManager.ExpenseEntryNewRecord = false;
            DataManager.ExpenseEntryID = expenseEntry.ID;

            DataManager.ExtractedStagingFileName = null;

            await Navigation.PushAsync(new ExpenseDetailPage(expenseEntry));
        }
    }
}
