/*
 * Shows one expense entry for viewing or editing, fills its fields from a receipt photo via text
 * extraction, and saves it to the local database. The constructor seeds the _input fields from the
 * passed entry, and OnAppearing loads the group and category pickers and picks the category to
 * select from shared DataManager flags. Taking or importing a photo stages the image file, then
 * runs CheckCreditandScan when extraction is enabled in OCRSettings. That method confirms the
 * country setting, signs the user in silently, registers them if needed and checks their
 * extraction credits. It then calls RunScan, which fills the controls and saves through
 * SaveExpenseRecord, the same method the save toolbar action uses.
 */
using ExpApp.Controls;
using Microsoft.Identity.Client;
using Plugin.Media;
using Plugin.Media.Abstractions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ExpApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ExpenseDetailPage : ContentPage
    {
        /// <summary>
        /// Record ID written on save; for a new record SaveExpenseRecord replaces it with the next
        /// free ID.
        /// </summary>
        private int _inputID;
        /// <summary>
        /// Group chosen in the group picker; when it is empty at save time,
        /// DataManager.ExpenseGroupName is used.
        /// </summary>
        private string _inputExpenseGroupName;
        /// <summary>
        /// Path of the stored receipt image; only replaced when a staged image is copied during
        /// save, so an edit without a new photo keeps the old path.
        /// </summary>
        private string _inputImageReference;
        /// <summary>
        /// Kept in step with the date picker, and read again from InputDate just before the record
        /// is built.
        /// </summary>
        private DateTime _inputExpenseDate;
        /// <summary>
        /// Not seeded by the constructor; SaveExpenseRecord reads it from InputMerchant at save
        /// time.
        /// </summary>
        private string _inputMerchant;
        /// <summary>
        /// Category picked from the list; null or blank text is stored as the no-category value on
        /// save.
        /// </summary>
        private string _inputCategory;
        private double _inputAmount;
        private double _inputGstVat;
        private string _inputNotes;
        /// <summary>
        /// Remembers the picked category in DataManager so the next page shown, or this page when
        /// it appears again, can reselect it. The add-category entry is skipped because it is a
        /// menu action, not a category.
        /// </summary>
        protected override void OnDisappearing()
        {
            if (InputExpenseCategoryPickList.SelectedItem.ToString() != DataManager.PickListAddCategoryMessage)
            {
                DataManager.SelectedExpenseCategoryName = InputExpenseCategoryPickList.SelectedItem.ToString();
            }
        }

        /// <summary>
        /// Fills both pickers from the database every time the page shows, so categories added on
        /// the category page appear on return. Group selection restores _inputExpenseGroupName;
        /// category selection depends on whether the record is new or a category was just picked
        /// elsewhere.
        /// </summary>
        protected async override void OnAppearing()
        {
            string strSql;

            // Groups are listed in query order, unsorted, unlike categories below.
            strSql = "SELECT ExpenseGroupName FROM ExpenseGroup ";
            var expenseGroups = await DataManager.DatabaseConnection.QueryAsync<ExpenseGroup>(strSql);
            InputExpenseGroupNamePickList.Items.Clear();
            foreach (ExpenseGroup expenseGroup in expenseGroups)
            {
                InputExpenseGroupNamePickList.Items.Add(expenseGroup.ExpenseGroupName);
            }
            // Restores the group held in the field; a name missing from the refreshed list leaves
            // the picker with no selection.
            InputExpenseGroupNamePickList.SelectedItem = _inputExpenseGroupName;

            strSql = "SELECT ExpenseCategoryName FROM ExpenseCategory ";
            var expenseCategories = await DataManager.DatabaseConnection.QueryAsync<ExpenseCategory>(strSql);
            List<ExpenseCategory> displayExpenseCategories = expenseCategories;
            if (displayExpenseCategories != null && displayExpenseCategories.Count > 0)
            {
                // Categories are sorted by name so the list is alphabetical, with the add-category
                // entry appended after the sort so it is always last.
                displayExpenseCategories = displayExpenseCategories.OrderBy(o => o.ExpenseCategoryName).ToList();
            }
            InputExpenseCategoryPickList.Items.Clear();
            foreach (ExpenseCategory displayExpenseCategory in displayExpenseCategories)
            {
                InputExpenseCategoryPickList.Items.Add(displayExpenseCategory.ExpenseCategoryName);
            }
            InputExpenseCategoryPickList.Items.Add(DataManager.PickListAddCategoryMessage);
            // Cleared on each appearance; the selection set below fires the category index-changed
            // handler, which refills it with the chosen name.
            _inputCategory = string.Empty;
            // New records, and returns from the category page with a choice made, use the category
            // remembered in DataManager rather than the saved one.
            if (DataManager.ExpenseEntryNewRecord || DataManager.PickListItemSelected)
            {
                if (DataManager.SelectedExpenseCategoryName == ExpAppDefaults.NoCategoryAttribute)
                {
                    InputExpenseCategoryPickList.SelectedItem = ExpAppDefaults.NoCategoryAttribute;
                }
                else
                {
                    InputExpenseCategoryPickList.SelectedItem = DataManager.SelectedExpenseCategoryName;
                }
                if (DataManager.PickListItemSelected)
                {
                    // The flag is consumed once so a later appearance of an existing record reads
                    // its category from the database again.
                    DataManager.PickListItemSelected = false;
                }
            }
            else
            {
                // Existing record: its stored category wins; if it is blank or the row is not
                // found, the category remembered in DataManager is used instead.
                strSql = "SELECT Category FROM ExpenseEntry WHERE ID = ?";
                var expenseEntries = await DataManager.DatabaseConnection.QueryAsync<ExpenseEntry>(strSql, DataManager.ExpenseEntryID);
                if (expenseEntries.Count > 0)
                {
                    ExpenseEntry expenseEntry = expenseEntries.First();
                    if (!string.IsNullOrEmpty(expenseEntry.Category))
                    {
                        InputExpenseCategoryPickList.SelectedItem = expenseEntry.Category;
                    }
                    else if(DataManager.SelectedExpenseCategoryName == ExpAppDefaults.NoCategoryAttribute)
                    {
                        InputExpenseCategoryPickList.SelectedItem = ExpAppDefaults.NoCategoryAttribute;
                    }
                    else
                    {
                        InputExpenseCategoryPickList.SelectedItem = DataManager.SelectedExpenseCategoryName;
                    }
                }
                else if (DataManager.SelectedExpenseCategoryName == ExpAppDefaults.NoCategoryAttribute)
                {
                    InputExpenseCategoryPickList.SelectedItem = ExpAppDefaults.NoCategoryAttribute;
                }
                else
                {
                    InputExpenseCategoryPickList.SelectedItem = DataManager.SelectedExpenseCategoryName;
                }
            }

            // The image source's text is cut after the first colon to get a bare file path, e.g.
            // "File: /x/r.jpg" gives "/x/r.jpg". With no colon, IndexOf gives -1 and the whole
            // string is kept.
            string imageFilePath = InputImage.Source.ToString();
            imageFilePath = imageFilePath.Substring(imageFilePath.IndexOf(":") + 1).Trim();
            if (string.IsNullOrEmpty(imageFilePath))
            {
                CurrentActivityDisplay.Text = "No receipt image";
            }
            // A stored amount of 0 is shown as an empty box so the user can type without first
            // deleting the zero; SaveExpenseRecord turns an empty box back into 0.
            if (InputAmount.Text.Trim() == "0")
            {
                InputAmount.Text = string.Empty;
            }
            if (InputGstVat.Text.Trim() == "0")
            {
                InputGstVat.Text = string.Empty;
            }
        }

        /// <summary>
        /// Shows or hides the busy spinner; every long step below turns it on before awaiting and
        /// off again on every path out.
        /// </summary>
        private void ToggleRunningIndicator(bool state)
        {
            RunningIndicator.IsEnabled = state;
            RunningIndicator.IsVisible = state;
            RunningIndicator.IsRunning = state;
        }

        /// <summary>
        /// Runs the whole gate before extraction: pending-payment check, country setting check,
        /// silent sign-in, user registration, and the credit balance. It only calls RunScan when
        /// the balance is above zero, and deducts one credit only when RunScan reports success.
        /// Callers do not await it, so the calling handler finishes before this flow does.
        /// </summary>
        private async void CheckCreditandScan(string imageFilePath, string processedImageFilePath)
        {
            // An empty product ID skips the purchase check; a pending purchase stops the flow
            // before anything else runs.
            string productId = await ParameterDataHelper.GetParameterData(ExpAppDefaults.IAPProductIDAttribute);
            if (productId != string.Empty)
            {
                PurchaseHelper purchaseHelper = new PurchaseHelper();
                if (await purchaseHelper.CheckPurchaseStatus(productId) == PurchaseHelper.PaymentPendingAtt)
                {
                    _ = await DisplayAlert("Payment", MessageHelper.PaymentPendingMessage, "OK");
                    return;
                }
            }

            string receiptCountry = ExpAppDefaults.ReceiptCountryValue;
            receiptCountry = await EntryParser.GetReceiptCountry();
            // The default country value means the user has not chosen a country yet, so they are
            // sent to the settings page instead of extracting.
            if (receiptCountry == ExpAppDefaults.ReceiptCountryValue)
            {
                _ = await DisplayAlert("Extraction Settings", MessageHelper.CountrySpecificSettingsMsg, "OK");
                await Navigation.PushAsync(new ReceiptSettings());
                return;
            }
            // The user must confirm the stored country; answering No also opens the settings page
            // and stops here.
            if (!await DisplayAlert("Extraction", $"Your country-specific setting is {receiptCountry}. Is it correct?", "Yes", "No"))
            {
                _ = await DisplayAlert("Extraction Settings", MessageHelper.CountrySpecificSettingsMsg, "OK");
                await Navigation.PushAsync(new ReceiptSettings());
                return;
            }
            _ = await DisplayAlert("Extraction", MessageHelper.ExtractionPerformanceMessage, "OK");

            AuthManager.ClaimRecord claimRecord = null;
            IEnumerable<IAccount> accounts;
            AuthenticationResult result;
            bool signedIn = true;
            // Any exception from the silent token request, such as no cached account, is treated
            // as not signed in, and the user is sent to the account page below.
            try
            {
                ToggleRunningIndicator(true);
                CurrentActivityDisplay.Text = MessageHelper.AuthenticationCheckMsg;
                accounts = await AuthManager.AuthenticationClient.GetAccountsAsync();
                // Uses the first cached account; the token result is stored in AuthManager for use
                // elsewhere.
                result = await AuthManager.AuthenticationClient.AcquireTokenSilent(AuthManager.Scopes, accounts.FirstOrDefault()).ExecuteAsync();
                AuthManager.MSALAuthResult = result;
                claimRecord = AuthManager.GetClaimRecord(result);
                // A token without a readable claim record closes this page and aborts, unlike
                // other failures, which stay on the page.
                if (claimRecord == null)
                {
                    ToggleRunningIndicator(false);
                    CurrentActivityDisplay.Text = MessageHelper.DefaultActivityMessage;
                    _ = await DisplayAlert("Login", "BridaVel encountered an error. Please " +
                        "try again.", "OK");
                    await Navigation.PopAsync();
                    return;
                }
                ToggleRunningIndicator(false);
                CurrentActivityDisplay.Text = MessageHelper.DefaultActivityMessage;
            }
            catch
            {
                ToggleRunningIndicator(false);
                CurrentActivityDisplay.Text = MessageHelper.DefaultActivityMessage;
                signedIn = false;
            }
            if (!signedIn)
            {
                _ = await DisplayAlert("Login", MessageHelper.NotLoggedInMessage, "OK");
                DataManager.LoginNotFromMenu = true;
                await Navigation.PushAsync(new UserAccount());
                return;
            }
            if (claimRecord != null)
            {
                string userID = claimRecord.AuthId;
                string userEmail = claimRecord.AuthEmail;
                string identityProvider = claimRecord.IdentityProvider;

                ToggleRunningIndicator(true);
                CurrentActivityDisplay.Text = MessageHelper.RegistrationCheckMsg;
                // A user whose UserID equals AuthManager.DataOpsErrorString marks a failed lookup,
                // as distinct from null, which means the user is not registered yet.
                var registeredUser = await DataManager.UserManager.GetRegisteredUserAsync(userID);
                CurrentActivityDisplay.Text = MessageHelper.DefaultActivityMessage;
                ToggleRunningIndicator(false);
                if (registeredUser != null)
                {
                    if (registeredUser.UserID == AuthManager.DataOpsErrorString)
                    {
                        _ = await DisplayAlert("Login", "BridaVel encountered an error. " +
                            "Please try again.", "OK");
                        AuthManager.AuthenticatedUserName = claimRecord.AuthName;
                        return;
                    }
                }
                else
                {
                    // First-time users are saved with zero total and used credits, so right after
                    // registration their balance is 0 and they are offered a purchase below.
                    registeredUser = new RegisteredUser
                    {
                        Id = null,
                        UserID = userID,
                        UserEmail = userEmail,
                        IdentityProvider = identityProvider,
                        TotalScanCredits = 0,
                        UsedScanCredits = 0,
                        SubscriptionStartDate = DateTime.Today
                    };
                    ToggleRunningIndicator(true);
                    CurrentActivityDisplay.Text = "Saving registration...";
                    bool registrationResult = await DataManager.UserManager.SaveRegisteredUserAsync(registeredUser, true, claimRecord);
                    CurrentActivityDisplay.Text = MessageHelper.DefaultActivityMessage;
                    ToggleRunningIndicator(false);
                    if (!registrationResult)
                    {
                        _ = await DisplayAlert("Extraction", "Registration failed. Please try " +
                            "again.", "OK");
                        AuthManager.AuthenticatedUserName = claimRecord.AuthName;
                        return;
                    }
                    _ = await DisplayAlert("Register", $"You have been registered on BridaVel as {claimRecord.IdentityProvider} user {claimRecord.AuthName}.", "OK");
                    AuthManager.AuthenticatedUserName = claimRecord.AuthName;
                }

                ToggleRunningIndicator(true);
                CurrentActivityDisplay.Text = "Retreiving Extraction Credits...";
                // Reloads the user after any registration so the balance uses the stored values.
                registeredUser = await DataManager.UserManager.GetRegisteredUserAsync(userID);
                CurrentActivityDisplay.Text = MessageHelper.DefaultActivityMessage;
                ToggleRunningIndicator(false);
                if (registeredUser != null)
                {
                    if (registeredUser.UserID == AuthManager.DataOpsErrorString)
                    {
                        _ = await DisplayAlert("Extraction", "BridaVel encountered an error. " +
                            "Please try again.", "OK");
                        AuthManager.AuthenticatedUserName = claimRecord.AuthName;
                        return;
                    }
                    var usedScanCredits = registeredUser.UsedScanCredits;
                    // Balance is total minus used; e.g. total 10 and used 9 gives 1, so one
                    // extraction is allowed and afterwards 0 is reported.
                    var scanCreditsBal = registeredUser.TotalScanCredits - usedScanCredits;
                    if (scanCreditsBal > 0)
                    {
                        bool scanResult = await RunScan(imageFilePath, processedImageFilePath);
                        if (scanResult)
                        {
                            // Credits change only after a successful scan; the updated user is
                            // saved with the second argument false, unlike the true used at
                            // registration. Its result is not checked before the remaining balance
                            // is shown.
                            usedScanCredits += 1;
                            registeredUser.UsedScanCredits = usedScanCredits;
                            ToggleRunningIndicator(true);
                            CurrentActivityDisplay.Text = "Updating your Extraction Credits...";
                            _ = await DataManager.UserManager.SaveRegisteredUserAsync(registeredUser, false, claimRecord);
                            CurrentActivityDisplay.Text = MessageHelper.DefaultActivityMessage;
                            ToggleRunningIndicator(false);
                            scanCreditsBal = registeredUser.TotalScanCredits - registeredUser.UsedScanCredits;
                            _ = await DisplayAlert("Extraction", $"Remaining Extraction Credits : {scanCreditsBal}", "OK");
                        }
                        else
                        {
                            _ = await DisplayAlert("Extraction", "Encountered error during scanning. Your Extraction Credits were not deducted.", "OK");
                        }
                    }
                    else
                    {
                        if (await DisplayAlert("Extraction", "No Extraction Credits available. Would you like to purchase?", "Yes", "No"))
                        {
                            // Opens the purchase page for this user; declining leaves the page as
                            // it is.
                            await Navigation.PushAsync(new ScanCredits(claimRecord.AuthId, claimRecord.AuthName));
                        }
                    }
                }
                else
                {
                    _ = await DisplayAlert("Extraction", "BridaVel encountered an error. " +
                        "Please try again.", "OK");
                    AuthManager.AuthenticatedUserName = claimRecord.AuthName;
                    return;
                }
            }
            else
            {
                _ = await DisplayAlert("Extraction", "Authentication operation failed. " +
                    "Please try again.", "OK");
            }
        }

        /// <summary>
        /// Extracts from the image already shown, for example one loaded with an existing record.
        /// The analytics call is wrapped so a missing or failing analytics service never blocks
        /// extraction.
        /// </summary>
        private async void Handle_ScanImage(object sender, EventArgs e)
        {
            try
            {
                DependencyService.Get<IFirebaseAnalyticsHelper>()
                    .SendEvent("LaunchExtraction");
            }
            catch { }

            string imageFilePath = string.Empty;
            string processedImageFilePath = string.Empty;
            bool hasValidImage = true;

            // Same colon-stripping as in OnAppearing; an empty path or a file no longer on disk
            // counts as no image.
            imageFilePath = InputImage.Source.ToString();
            imageFilePath = imageFilePath.Substring(imageFilePath.IndexOf(":") + 1).Trim();
            if (!string.IsNullOrEmpty(imageFilePath))
            {
                if (!File.Exists(imageFilePath))
                {
                    hasValidImage = false;
                }
            }
            else
            {
                hasValidImage = false;
            }

            if (!hasValidImage)
            {
                _ = await DisplayAlert("Extraction", MessageHelper.NoReceiptToExtractMessage, "OK");
            }
            else
            {
                // The processed copy sits next to the source with a "Pro_" prefix, e.g. /a/img.jpg
                // gives /a/Pro_img.jpg.
                processedImageFilePath = Path.Combine(Path.GetDirectoryName(imageFilePath)
                    , "Pro_" + Path.GetFileName(imageFilePath));

                CheckCreditandScan(imageFilePath, processedImageFilePath);
            }
        }

        /// <summary>
        /// Takes a new receipt photo, stages it, and starts extraction when enabled. The previous
        /// staging file is deleted first so only one staged image exists at a time.
        /// </summary>
        private async void Handle_SnapClicked(Object sender, EventArgs e)
        {
            try
            {
                DependencyService.Get<IFirebaseAnalyticsHelper>()
                    .SendEvent("LaunchCamera");
            }
            catch { }

            // Both checks are needed: a device may have a camera yet not support photo capture
            // through the media plugin.
            if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
            {
                _ = await DisplayAlert("Camera", "No camera available.", "OK");
                return;
            }
            if (!string.IsNullOrEmpty(DataManager.ExtractedStagingFileName))
            {
                File.Delete(Path.Combine(DataManager.ExtractedStagingFolderPath, DataManager.ExtractedStagingFileName));
            }
            // Medium size keeps the file smaller for upload and storage; the directory and name
            // fix where the plugin writes the staging photo.
            var file = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
            {
                PhotoSize = PhotoSize.Medium,
                Directory = "StagingExpApp",
                Name = "StagingExpAppImage"
            });
            // A cancelled capture returns null; the old staging file is already gone but
            // DataManager still holds its name.
            if (file == null)
                return;
            CurrentActivityDisplay.Text = MessageHelper.DefaultActivityMessage;
            // Folder and name are stored separately in DataManager because SaveExpenseRecord
            // rebuilds both the image path and the "Pro_" path from them.
            DataManager.ExtractedStagingFolderPath = Path.GetDirectoryName(file.Path);
            DataManager.ExtractedStagingFileName = Path.GetFileName(file.Path);
            InputImage.Source = file.Path;
            // The media file is disposed once its path is copied; the image control and
            // DataManager only keep the path.
            file.Dispose();
            // Only the first OCRSettings row is read; with no rows, the OCR values in DataManager
            // stay as they were. The engine is looked up by alias in the OCREngineOption
            // dictionary.
            var records = await DataManager.DatabaseConnection.Table<OCRSettings>().ToListAsync();
            foreach (OCRSettings record in records)
            {
                DataManager.OCREntryEnabled = record.OCREntryEnabled;
                DataManager.OCREngineAlias = record.OCREngineAlias;
                DataManager.OCREngine = ExpAppDefaults.OCREngineOption[record.OCREngineAlias];
                break;
            }
            // With extraction off, the photo is just staged and shown; it is saved with the record
            // when the user saves.
            if (DataManager.OCREntryEnabled == false)
            {
                return;
            }

            string imageFilePath = Path.Combine(DataManager.ExtractedStagingFolderPath, DataManager.ExtractedStagingFileName);
            string processedImageFilePath = Path.Combine(DataManager.ExtractedStagingFolderPath,
                "Pro_" + DataManager.ExtractedStagingFileName);

            CheckCreditandScan(imageFilePath, processedImageFilePath);
        }

        /// <summary>
        /// Sends the image to the OCR service, fills date, merchant, amount and tax from the text,
        /// then saves the record. Returns false only when the OCR call reports the error string,
        /// which tells the caller not to charge a credit. A failed save shows an alert but still
        /// returns true, since extraction itself worked.
        /// </summary>
        private async Task<bool> RunScan(string imageFilePath, string processedImageFilePath)
        {
            // The screen is kept on while the request runs and turned off again on both the error
            // and success paths.
            DeviceDisplay.KeepScreenOn = true;
            ToggleRunningIndicator(true);

            string textRecognised = string.Empty;

            CurrentActivityDisplay.Text = "Performing extraction...";
            CognitiveServicesHelper.CompVisionResult scanResult =
                await CognitiveServicesHelper.MakeOCRRequest(imageFilePath);

            textRecognised = scanResult.TextResult;
            if (textRecognised == AuthManager.DataOpsErrorString)
            {
                CurrentActivityDisplay.Text = MessageHelper.DefaultActivityMessage;
                ToggleRunningIndicator(false);
                DeviceDisplay.KeepScreenOn = false;
                return false;
            }

            TransactionDate transactionDate = null;
            transactionDate = await EntryParser.ParseAndExtractDateV3(textRecognised);
            if (transactionDate != null)
            {
                // A parsed date is used as year, month and day; if parsing fails the date falls
                // back to today.
                InputDate.Date = new DateTime(transactionDate.TransactionYear
                    , transactionDate.TransactionMonth, transactionDate.TransactionDay);
            }
            else
            {
                InputDate.Date = DateTime.Today;
            }

            MerchantName merchantName = null;
            merchantName = await EntryParser.ParseAndExtractAttributeMerchant(scanResult);
            if (merchantName != null)
            {
                // Up to three merchant words are joined with single spaces; empty words still
                // leave their spaces.
                InputMerchant.Text = merchantName.Word1 + " " + merchantName.Word2 + " " + merchantName.Word3;
            }
            else
            {
                InputMerchant.Text = string.Empty;
            }

            string extractedAmt = string.Empty;
            extractedAmt = await EntryParser.RunParseAndExtractAmount(scanResult);
            if (!string.IsNullOrEmpty(extractedAmt))
            {
                InputAmount.Text = extractedAmt;
            }
            else
            {
                // A missing amount becomes "0.00" so the Double.Parse below always has a number to
                // read when the tax parser needs the total.
                InputAmount.Text = "0.00";
            }

            string extractedTax = string.Empty;
            extractedTax = await EntryParser.RunParseAndExtractTax(scanResult, Double.Parse(InputAmount.Text));
            if (extractedTax != string.Empty)
            {
                InputGstVat.Text = extractedTax;
            }
            else
            {
                InputGstVat.Text = "0.00";
            }

            CurrentActivityDisplay.Text = MessageHelper.DefaultActivityMessage;
            ToggleRunningIndicator(false);
            DeviceDisplay.KeepScreenOn = false;

            // Saving straight after extraction stores the staged image and the extracted values,
            // so a credit is never spent on data that only exists on screen.
            bool result = await SaveExpenseRecord();
            if (!result)
            {
                _ = await DisplayAlert("Database Error", "Encountered error " +
                    "when saving expense record. Please try to save entry again.", "OK");
            }
            return true;
        }

        /// <summary>
        /// Imports a receipt image from the gallery, checks its format, stages it like a camera
        /// photo and starts extraction when enabled.
        /// </summary>
        private async void Handle_LoadClicked(Object sender, EventArgs e)
        {
            try
            {
                DependencyService.Get<IFirebaseAnalyticsHelper>()
                    .SendEvent("LaunchImport");
            }
            catch { }

            if (!CrossMedia.Current.IsPickPhotoSupported)
            {
                _ = await DisplayAlert("Import", "Import not supported.", "OK");
                return;
            }

            // As with the camera, the prior staging file is deleted before picking, so cancelling
            // the picker leaves no staged image file.
            if (!string.IsNullOrEmpty(DataManager.ExtractedStagingFileName))
            {
                File.Delete(Path.Combine(DataManager.ExtractedStagingFolderPath, DataManager.ExtractedStagingFileName));
            }
            var file = await CrossMedia.Current.PickPhotoAsync(new PickMediaOptions
            {
                PhotoSize = PhotoSize.Medium
            });

            if (file == null)
                return;

            try
            {
                // A null type, a type not matching the pattern, or any exception while checking
                // all give the same unsupported-format alert and dispose the file.
                var mimeType = DependencyService.Get<IShare>().GetImageType(file.Path);
                if (mimeType == null)
                {
                    _ = await DisplayAlert("Image", "Image format not supported.", "OK");
                    file.Dispose();
                    return;
                }
                else
                {
                    // The pattern matches anywhere in the text, case-insensitively, so a type such
                    // as "image/jpeg" or "image/PNG" passes.
                    if (!Regex.IsMatch(mimeType, "(jpeg)|(jpg)|(png)|(bmp)", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline))
                    {
                        _ = await DisplayAlert("Image", "Image format not supported.", "OK");
                        file.Dispose();
                        return;
                    }
                }
            }
            catch
            {
                _ = await DisplayAlert("Image", "Image format not supported.", "OK");
                file.Dispose();
                return;
            }

            CurrentActivityDisplay.Text = MessageHelper.DefaultActivityMessage;
            // From here on the flow is the same as after taking a photo.
            DataManager.ExtractedStagingFolderPath = Path.GetDirectoryName(file.Path);
            DataManager.ExtractedStagingFileName = Path.GetFileName(file.Path);
            InputImage.Source = file.Path;
            file.Dispose();
            var records = await DataManager.DatabaseConnection.Table<OCRSettings>().ToListAsync();
            foreach (OCRSettings record in records)
            {
                DataManager.OCREntryEnabled = record.OCREntryEnabled;
                DataManager.OCREngineAlias = record.OCREngineAlias;
                DataManager.OCREngine = ExpAppDefaults.OCREngineOption[record.OCREngineAlias];
                break;
            }
            if (DataManager.OCREntryEnabled == false)
            {
                return;
            }

            string imageFilePath = Path.Combine(DataManager.ExtractedStagingFolderPath, DataManager.ExtractedStagingFileName);
            string processedImageFilePath = Path.Combine(DataManager.ExtractedStagingFolderPath,
                "Pro_" + DataManager.ExtractedStagingFileName);

            CheckCreditandScan(imageFilePath, processedImageFilePath);
        }

        /// <summary>
        /// Stores the chosen group; index -1, seen when the picker items are cleared, is ignored.
        /// </summary>
        private void Handle_InputExpenseGroupNamePickListChanged(object sender, EventArgs e)
        {
            int newIndex = ((Picker)sender).SelectedIndex;
            if (newIndex != -1)
            {
                _inputExpenseGroupName = InputExpenseGroupNamePickList.Items[newIndex];
            }
        }

        private void Handle_InputDateSelected(object sender, EventArgs e)
        {
            _inputExpenseDate = InputDate.Date;
        }

        /// <summary>
        /// Choosing the add-category entry opens the category page instead of selecting it. The
        /// no-category value is remembered so OnAppearing falls back to it if the user returns
        /// without choosing.
        /// </summary>
        private async void Handle_ExpenseCategoryPickerIndexChanged(object sender, EventArgs e)
        {
            int newIndex = ((Picker)sender).SelectedIndex;
            if (newIndex != -1)
            {
                if (InputExpenseCategoryPickList.Items[newIndex] == DataManager.PickListAddCategoryMessage)
                {
                    DataManager.LaunchFromSettings = false;
                    DataManager.PickListItemSelected = false;
                    DataManager.SelectedExpenseCategoryName = ExpAppDefaults.NoCategoryAttribute;
                    await Navigation.PushAsync(new ExpenseCategoryPage());
                }
                else
                {
                    _inputCategory = InputExpenseCategoryPickList.Items[newIndex];
                }
            }
        }

        /// <summary>
        /// Writes the on-screen record to the database and returns false only when copying a staged
        /// image fails, in which case nothing is inserted or updated. It resolves the ID, moves any
        /// staged image into the app's image folder, reads the controls, then inserts or updates
        /// and refreshes group entry counts.
        /// </summary>
        private async Task<bool> SaveExpenseRecord()
        {
            _inputMerchant = InputMerchant.Text.Trim();
            if (_inputCategory == null)
            {
                _inputCategory = ExpAppDefaults.NoCategoryAttribute;
            }
            else
            {
                _inputCategory = _inputCategory.Trim();
                // Whitespace-only text trims to an empty string and is stored as the no-category
                // value, the same as null.
                if (_inputCategory.Count() == 0)
                {
                    _inputCategory = ExpAppDefaults.NoCategoryAttribute;
                }
            }

            // New IDs are the current maximum plus one, e.g. a maximum of 41 gives 42; an empty
            // table, reported as NoID, starts at FirstID.
            int maxID = await DataManager.GetMaxID("ExpenseEntry");
            if (DataManager.ExpenseEntryNewRecord)
            {
                // New Expense Entry Record
                if (maxID == DataManager.NoID)
                {
                    _inputID = DataManager.FirstID;
                }
                else
                {
                    _inputID = maxID + 1;
                }
            }
            else
            {
                _inputID = DataManager.ExpenseEntryID;
            }

            if (string.IsNullOrEmpty(_inputExpenseGroupName))
            {
                _inputExpenseGroupName = DataManager.ExpenseGroupName;
            }

            string extractedStagingFilePath = string.Empty;
            // Only runs when an image was staged by the camera or import handlers; both folder and
            // name must be set.
            if (!string.IsNullOrEmpty(DataManager.ExtractedStagingFileName) &&
                !string.IsNullOrEmpty(DataManager.ExtractedStagingFolderPath))
            {
                // Remembers the staging folder in ParameterData so it can be found again later.
                string strSql = "UPDATE ParameterData SET ItemValue = ? WHERE " +
                    "ItemAttribute = ?";
                _ = await DataManager.DatabaseConnection.ExecuteAsync(strSql, DataManager.ExtractedStagingFolderPath,
                    ExpAppDefaults.CameraStagingFolderAttribute);

                extractedStagingFilePath = Path.Combine(DataManager.ExtractedStagingFolderPath,
                    DataManager.ExtractedStagingFileName);
                if (File.Exists(extractedStagingFilePath))
                {
                    try
                    {
                        // The file extension comes from the MIME type: "/" and "-" become "_" and
                        // the text after the last "_" is kept, e.g. "image/jpeg" gives "jpeg", so
                        // ID 42 is saved as ExpAppImage_42.jpeg.
                        string mimeType = DependencyService.Get<IShare>().GetMIMEType(extractedStagingFilePath);
                        mimeType = Regex.Replace(mimeType, "/|-", "_");
                        string extension = mimeType.Substring(mimeType.LastIndexOf("_") + 1);

                        byte[] readFileContent = await DataManager.ReadFile(DataManager.ExtractedStagingFolderPath,
                            DataManager.ExtractedStagingFileName);
                        string imageFileName = "ExpAppImage_" + _inputID.ToString() + "." + extension;
                        string imageFolderPath = Path.Combine(DataManager.DeviceFolderName, "ExpApp");
                        await DataManager.WriteFile(imageFolderPath, imageFileName, readFileContent);
                        _inputImageReference = Path.Combine(imageFolderPath, imageFileName);

                        // The list is cleared first, so it holds only this record's new image
                        // reference.
                        DataManager.UpdatedImageReferenceList.Clear();
                        DataManager.UpdatedImageReferenceList.Add(_inputImageReference);

                        // The staging file is deleted after the copy, so a second save of the same
                        // record finds nothing staged and keeps the stored reference.
                        File.Delete(extractedStagingFilePath);
                    }
                    catch (Exception)
                    {
                        _ = await DisplayAlert("Image Error", MessageHelper.ImageRetakeReloadMessage, "OK");
                        return false;
                    }

                    string stagingProcessedFilePath = Path.Combine(DataManager.ExtractedStagingFolderPath,
                        "Pro_" + DataManager.ExtractedStagingFileName);
                    if (File.Exists(stagingProcessedFilePath))
                    {
                        try
                        {
                            byte[] readFileContent = await DataManager.ReadFile(DataManager.ExtractedStagingFolderPath,
                                "Pro_" + DataManager.ExtractedStagingFileName);
                            // The processed copy is always named with a .jpg extension, whatever
                            // the source type, and is only copied if it exists.
                            string imageFileName = "Pro_ExpAppImage_" + _inputID.ToString() + ".jpg";
                            await DataManager.WriteFile(Path.Combine(DataManager.DeviceFolderName,
                                "ExpApp"), imageFileName, readFileContent);
                            File.Delete(stagingProcessedFilePath);
                        }
                        catch (Exception)
                        {
                            _ = await DisplayAlert("Image Error", MessageHelper.ImageRetakeReloadMessage, "OK");
                            return false;
                        }
                    }
                }
            }

            // The date is read from the picker again here because RunScan sets it directly.
            _inputExpenseDate = InputDate.Date;

            if (string.IsNullOrEmpty(InputAmount.Text.Trim()))
            {
                _inputAmount = 0;
            }
            else
            {
                // Non-empty text is parsed with the current culture; text that is not a number
                // throws out of this method.
                _inputAmount = Convert.ToDouble(InputAmount.Text);
            }

            if (string.IsNullOrEmpty(InputGstVat.Text.Trim()))
            {
                _inputGstVat = 0;
            }
            else
            {
                _inputGstVat = Convert.ToDouble(InputGstVat.Text);
            }

            _inputNotes = InputNotes.Text;

            ExpenseEntry inputExpenseEntry = 
                new ExpenseEntry();
            inputExpenseEntry.ID = _inputID;
            inputExpenseEntry.ExpenseGroupName = _inputExpenseGroupName;
            inputExpenseEntry.ImageReference = _inputImageReference;
            inputExpenseEntry.ExpenseDate = _inputExpenseDate;
            inputExpenseEntry.Merchant = _inputMerchant;
            inputExpenseEntry.Category = _inputCategory;
            inputExpenseEntry.Amount = _inputAmount;
            inputExpenseEntry.GstVat = _inputGstVat;
            inputExpenseEntry.Notes = _inputNotes;

            // After an insert the page switches to edit mode with the new ID, so saving again
            // updates the same row rather than adding another.
            if (DataManager.ExpenseEntryNewRecord)
            {
                _ = await DataManager.DatabaseConnection.InsertAsync(inputExpenseEntry);
                DataManager.ExpenseEntryID = inputExpenseEntry.ID;
                DataManager.ExpenseEntryNewRecord = false;
            }
            else
            {
                string strSql = "UPDATE ExpenseEntry SET ExpenseGroupName = ?, ImageReference = ?" +
                    ", ExpenseDate = ?, Merchant = ?, Category = ?," +
                    "Amount = ?, GstVat = ?, Notes = ? WHERE ID = ? ";
                _ = await DataManager.DatabaseConnection.ExecuteAsync(strSql,
                    inputExpenseEntry.ExpenseGroupName, inputExpenseEntry.ImageReference,
                    inputExpenseEntry.ExpenseDate, inputExpenseEntry.Merchant, inputExpenseEntry.Category,
                    inputExpenseEntry.Amount, inputExpenseEntry.GstVat, inputExpenseEntry.Notes,
                    inputExpenseEntry.ID);
            }
            // Counts are refreshed for both the record's group and the group held in DataManager,
            // so moving an entry to another group updates both totals.
            await DataManager.UpdateExpenseEntryCount(inputExpenseEntry.ExpenseGroupName);
            await DataManager.UpdateExpenseEntryCount(DataManager.ExpenseGroupName);

            return true;
        }

        /// <summary>
        /// Save action: closes the page only when the save succeeded, so the user can retry after
        /// an image error.
        /// </summary>
        private async void Handle_TickActivated(object sender, EventArgs e)
        {
            try
            {
                DependencyService.Get<IFirebaseAnalyticsHelper>()
                    .SendEvent("SaveExpenseEntry");
            }
            catch { }

            bool result = await SaveExpenseRecord();
            if (result)
            {
                await Navigation.PopAsync();
            }
            return;
        }

        /// <summary>
        /// Binds the controls to the given entry and copies its values into the fields, which
        /// SaveExpenseRecord uses when a control does not supply a newer value. For a new record
        /// DataManager.ExpenseEntryNewRecord decides whether ID is used or replaced on save.
        /// </summary>
        public ExpenseDetailPage(ExpenseEntry expenseEntry)
        {
            InitializeComponent();
            BindingContext = expenseEntry;
            _inputID = expenseEntry.ID;
            _inputExpenseGroupName = expenseEntry.ExpenseGroupName;
            _inputImageReference = expenseEntry.ImageReference;
            _inputExpenseDate = expenseEntry.ExpenseDate;
            _inputCategory = expenseEntry.Category;
            _inputAmount = expenseEntry.Amount;
            _inputGstVat = expenseEntry.GstVat;
            _inputNotes = expenseEntry.Notes;
        }
    }
}
