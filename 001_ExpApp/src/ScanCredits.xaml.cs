/*
 * Lets a signed-in user buy a batch of scan credits through in-app billing, and shows how many
 * credits they have left. When the page appears, it loads the price list, sorts it by batch
 * amount, fills the picker and restores the last selection kept in DataManager. It then looks up
 * the registered user to show their available credits. Picking an entry stores that entry's batch
 * amount and price in fields the purchase handler reads. A purchase runs a fixed sequence: silent
 * sign-in, registration lookup or creation, store purchase, then adding the batch to the user's
 * total and saving it; a failure at any step shows an alert and stops.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.InAppBilling;



namespace ExpApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ScanCredits : ContentPage
    {
        /// <summary>
        /// Filled in OnAppearing and sorted ascending by batch amount, so picker index i always
        /// refers to element i of this list.
        /// </summary>
        private List<ScanCreditPrice>? _scanCreditBatchList;
        /// <summary>
        /// Batch amount of the current selection. Zero means nothing is selected yet, and the
        /// purchase handler refuses to run. The value is also used to build the product id and is
        /// added to the user's total credits.
        /// </summary>
        private int _scanCreditBatchAmount;
        private float _pricePerBatch;
        /// <summary>
        /// Logon identifier supplied by the caller; OnAppearing uses it to look up registration
        /// instead of reading it from a fresh token.
        /// </summary>
        private string? _authId;
        private string? _authFirstName;


        /// <summary>
        /// A store product id is this prefix followed by the batch amount; for example, a batch of
        /// 50 gives expapp_scan_credit_50.
        /// </summary>
        String _IAPProductIdPrefix = "expapp_scan_credit_";


        /// <summary>
        /// Starts with no batch selected, so a purchase is rejected until the picker handler
        /// records a batch amount.
        /// </summary>
        public ScanCredits(string authId, string authFirstName)
        {
            InitializeComponent();

            _authId = authId;
            _authFirstName = authFirstName;
            _scanCreditBatchAmount = 0;
            _pricePerBatch = 0;
        }


        private void Handle_ScanCreditPickerIndexChanged(object sender, EventArgs e)
        {
            // Cost display change
            var SelectedIndex = ((Picker)sender).SelectedIndex;
            // -1 means no item is selected; indexing the list with it would throw.
            if (SelectedIndex != -1)
            {
                // The custom format "###.00" always shows two decimals but no leading zero, so
                // 12.5 shows as "12.50" and 0.99 as ".99".
                ScanCreditCost.Text = _scanCreditBatchList[SelectedIndex].PricePerBatch.ToString("###.00");
                _scanCreditBatchAmount = _scanCreditBatchList[SelectedIndex].ScanCreditBatchAmount;
                _pricePerBatch = _scanCreditBatchList[SelectedIndex].PricePerBatch;
            }
        }

        public async void Handle_PurchaseClicked(object? sender, System.EventArgs e)
        {
            // At this point, we pretty much know our running state (i.e. whether we have at least one auth account)
            if (_scanCreditBatchAmount == 0)
            {
                await DisplayAlert("Purchase", "You have not selected any Extraction Credit Amount.", "OK");
                return;
            }


            AuthManager.ClaimRecord claimRecord = null;

            bool signedIn = true;

            try
            {
                ToggleRunningIndicator(true, MessageHelper.AuthenticationCheckMsg);

                // Uses the first cached account. If there is none, or the token cannot be
                // refreshed silently, the call throws and the catch below treats the session as
                // expired.
                var accounts = await AuthManager.AuthenticationClient.GetAccountsAsync();
                AuthManager.MSALAuthResult = await AuthManager.AuthenticationClient.AcquireTokenSilent(AuthManager.Scopes, accounts.FirstOrDefault()).ExecuteAsync();

                // A null result means the claims could not be read from the token, so the page is
                // closed instead of continuing.
                claimRecord = AuthManager.GetClaimRecord(AuthManager.MSALAuthResult);

                if (claimRecord == null)
                {
                    ToggleRunningIndicator(false, string.Empty);
                    await DisplayAlert("Login", "BridaVel encountered an error. Please try again.", "OK");
                    await Navigation.PopAsync();
                    return;
                }

                ToggleRunningIndicator(false, string.Empty);
            }
            catch
            {
                // Session expired or something else wrong.
                signedIn = false;
                ToggleRunningIndicator(false, string.Empty);
            }


            // We are not signed in
            if (!signedIn)
            {
                await DisplayAlert("Login", MessageHelper.SessionExpiredMessage, "OK");
            
                return;
            }



            if (claimRecord != null)
            {
                var userId = claimRecord.AuthId;
                var userEmail = claimRecord.AuthEmail;
                var identityProvider = claimRecord.IdentityProvider;


                // Check if user is registered

                ToggleRunningIndicator(true, MessageHelper.RegistrationCheckMsg);

                // A null result means the user is not registered yet. A returned UserID equal to
                // the error sentinel means the data operation itself failed.
                var registeredUser = await DataManager.UserManager.GetRegisteredUserAsync(userId);

                ToggleRunningIndicator(false, string.Empty);

                if (registeredUser != null)
                {
                    if (registeredUser.UserID == AuthManager.DataOpsErrorString)
                    {
                        await DisplayAlert("Login", "BridaVel encountered an error. Please try again.", "OK");

                        AuthManager.AuthenticatedUserName = claimRecord.AuthName;

                        return;
                    }
                }
                else
                {
                    // User is not registered, register

                    registeredUser = new RegisteredUser
                    {
                        Id = null, // For Azure to autogenerate
                        UserID = userId,
                        UserEmail = userEmail,
                        IdentityProvider = identityProvider,
                        TotalScanCredits = 0, // Only add when user purchases additional credits
                        UsedScanCredits = 0,
                        SubscriptionStartDate = DateTime.Today,
                    };

                    ToggleRunningIndicator(true, "Saving registration...");

                    // Called with true for this new record; the later credit update passes false
                    // for the same parameter.
                    bool isRegSuccessful = await DataManager.UserManager.SaveRegisteredUserAsync(registeredUser, true, claimRecord);

                    ToggleRunningIndicator(false, string.Empty);

                    if (!isRegSuccessful)
                    {
                        await DisplayAlert("Login", "Registration failed. Please try again.", "OK");

                        AuthManager.AuthenticatedUserName = claimRecord.AuthName;

                        return;
                    }

                    await DisplayAlert("Register", "You have been registered on BridaVel as " + claimRecord.IdentityProvider + " user "
                                                    + claimRecord.AuthName + ".", "OK");

                    AuthManager.AuthenticatedUserName = claimRecord.AuthName;
                }
               



                // Process purchase

                ToggleRunningIndicator(true, "Processing purchase...");

                PurchaseHelper purchaser = new PurchaseHelper();


                // The product id must match the batch amount the user picked, because that same
                // amount is what gets credited after the purchase.
                String IAPProductId = _IAPProductIdPrefix + _scanCreditBatchAmount.ToString();

                // The returned status string is compared against the helper's constants below to
                // decide the outcome.
                String purchaseStatus = await purchaser.MakePurchase(IAPProductId);


                bool purchaseSuccessful = false;

                if (purchaseStatus != null)
                {
                    // Both the consumed and the not-consumed status count as a completed purchase.
                    if (purchaseStatus == purchaser.ProductConsumedString)
                    {
                        purchaseSuccessful = true;
                    }
                    else if (purchaseStatus == purchaser.ProductNotConsumedString) // Consumable state was probably not successful...but process continue anyway
                    {
                        // Still process because as far as user is concerned, purchase is successful
                        purchaseSuccessful = true;
                    }
                    else if (purchaseStatus == PurchaseHelper.PaymentPendingAtt)
                    {
                        // A pending payment records the product id in parameter data.
                        // purchaseSuccessful stays false, so this case goes on to the error path
                        // below.
                        await ParameterDataHelper.UpdateParameterData(ExpAppDefaults.IAPProductIDAttribute, IAPProductId);
                    }
                }



                if (!purchaseSuccessful)
                {
                    string errorMessage = string.Empty;
                    if (purchaseStatus == null)
                    {
                        errorMessage = "Null status from purchase.";    
                    }
                    else if (purchaseStatus == string.Empty)
                    {
                        errorMessage = "Empty status from purchase.";

                    }   
                    else
                    {
                        // Any other status is turned into user-facing text through the helper's
                        // PurchaseErrorMessage dictionary, keyed by status.
                        errorMessage = purchaser.PurchaseErrorMessage[purchaseStatus];
                    }


                    ToggleRunningIndicator(false, string.Empty);

                    await DisplayAlert("Purchase", "BridaVel encountered an error. " + errorMessage + ".", "OK");

                    return;
                }

                ToggleRunningIndicator(false, string.Empty);

                await DisplayAlert("Purchase", "Purchase confirmed.", "OK");


                // Update our Extraction Credits and save it
                var currentTotalScanCredits = registeredUser.TotalScanCredits;
                // Credits accumulate: a user with a total of 20 who buys a batch of 50 is saved
                // with 70.
                currentTotalScanCredits += _scanCreditBatchAmount;
                registeredUser.TotalScanCredits = currentTotalScanCredits;


                ToggleRunningIndicator(true, "Updating your Extraction Credits...");

                // Credits are saved only after the store has confirmed the purchase. If this save
                // fails, the alert below is shown and the available-credits label is not
                // refreshed.
                bool isUpdateSuccessful = await DataManager.UserManager.SaveRegisteredUserAsync(registeredUser, false, claimRecord);

                ToggleRunningIndicator(false, string.Empty);

                if (!isUpdateSuccessful)
                {
                    await DisplayAlert("Purchase", "BridaVel encountered an error. Your Extraction Credits could not be updated.", "OK");

                    return;
                }

                // Show updated available credits
                var currentAvailableScanCredits = registeredUser.TotalScanCredits - registeredUser.UsedScanCredits;
                AvailableCredits.Text = currentAvailableScanCredits.ToString();
            }
            else
            {
                await DisplayAlert("Login", "Authentication operation failed. Please try again.", "OK");
            }
        }

        protected override void OnDisappearing()
        {
            // Keeps the picker index in DataManager so OnAppearing can reselect the same batch
            // when the page is shown again.
            DataManager.SelectedScanCreditPriceIndex = ScanCreditPicker.SelectedIndex;
        }

        protected override async void OnAppearing()
        {
            // Get the latest Scan Credit price list.

            ToggleRunningIndicator(true, "Retreiving latest Extraction Credit prices...");

            // The list is fetched again every time the page appears, so prices shown are the
            // latest ones returned.
            _scanCreditBatchList = await DataManager.ScanPriceManager.GetScanCreditPricesAsync();

            ToggleRunningIndicator(false, string.Empty);


            if (_scanCreditBatchList == null || _scanCreditBatchList.Count == 0)
            {
                await DisplayAlert("Purchase", "BridaVel encountered an error. Please try again.", "OK");

                await Navigation.PopAsync();

                return;
            }


            // A failed data operation is signalled by the error sentinel in the first entry's
            // batch amount rather than by an empty list.
            if (_scanCreditBatchList[0].ScanCreditBatchAmount == AuthManager.DataOpsErrorInt)
            {
                await DisplayAlert("Purchase", "BridaVel encountered an error. Please try again.", "OK");

                await Navigation.PopAsync();

                return;
            }


            // Re-order list by Scan Batch Amount in case Azure did not do so
            var reorderList = _scanCreditBatchList
                               .OrderBy(o => o.ScanCreditBatchAmount).ToList();

            // The sorted list replaces the field so that the picker handler indexes the same order
            // the picker shows.
            _scanCreditBatchList = reorderList;


            // OnAppearing runs each time the page is shown; without clearing, the items would be
            // appended again.
            ScanCreditPicker.Items.Clear();

            foreach (var scanCreditPriceData in reorderList)
            {
                ScanCreditPicker.Items.Add(scanCreditPriceData.ScanCreditBatchAmount.ToString());
            }

            // -1 means no earlier selection was saved, so the first and smallest batch is selected
            // instead.
            if (DataManager.SelectedScanCreditPriceIndex != -1)
            {
                ScanCreditPicker.SelectedIndex = DataManager.SelectedScanCreditPriceIndex;
            }
            else
            {
                ScanCreditPicker.SelectedIndex = 0;
            }

            ScanCreditPicker.SelectedItem = ScanCreditPicker.Items[ScanCreditPicker.SelectedIndex];
            // Sets the cost label directly from the sorted list for the selected index, so the
            // displayed price matches the selected batch.
            ScanCreditCost.Text = reorderList[ScanCreditPicker.SelectedIndex].PricePerBatch.ToString("###.00");


            string logonIdentifier = _authId;
            string name = _authFirstName;
            RegisteredUser? registeredUser = null;


            // Check if user is registered

            ToggleRunningIndicator(true, MessageHelper.RegistrationCheckMsg);

            // Registration is looked up from the constructor's identifier, without the token check
            // that the purchase handler performs.
            registeredUser = await DataManager.UserManager.GetRegisteredUserAsync(logonIdentifier);

            ToggleRunningIndicator(false, string.Empty);


            // The same sentinel check as in the purchase handler applies here; on error the
            // credits label is left unchanged.
            if (registeredUser != null)
            {
                if (registeredUser.UserID == AuthManager.DataOpsErrorString)
                {
                    await DisplayAlert("Login", "BridaVel encountered an error. Please try again.", "OK");

                    AuthManager.AuthenticatedUserName = name;

                    return;
                }



                // Update our available credits

                var currentAvailableScanCredits = registeredUser.TotalScanCredits - registeredUser.UsedScanCredits;
                AvailableCredits.Text = currentAvailableScanCredits.ToString();
            }
            else
            {
                // User is not registered so has no credits available

                AvailableCredits.Text = "0.00";
            }         
        }




        /// <summary>
        /// One flag shows or hides both the spinner and the activity label together; the text is
        /// set even when hiding, which is why callers pass an empty string then.
        /// </summary>
        private void ToggleRunningIndicator(bool state, string currentActivity)
        {
            RunningIndicator.IsEnabled = state;
            RunningIndicator.IsVisible = state;
            RunningIndicator.IsRunning = state;

            CurrentActivity.IsEnabled = state;
            CurrentActivity.IsVisible = state;
            CurrentActivity.Text = currentActivity;
        }
    }
}
