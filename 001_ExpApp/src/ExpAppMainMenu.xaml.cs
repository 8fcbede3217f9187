/*
 * Main menu page whose button handlers each send a best-effort analytics event, set static
 * DataManager flags that describe how the next page was reached, and then push that page. The
 * scan-credit handler runs a chain of checks before it opens the purchase page: internet access,
 * any pending payment, the receipt-country setting, and a silent token from the MSAL client. The
 * constructor assigns the shared managers. On the very first launch it shows a welcome alert; on
 * the first launch of a new build it removes every cached account instead.
 */
using ExpApp.Controls;
using Microsoft.Identity.Client;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ExpApp
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ExpAppMainMenu : ContentPage
	{
        protected override void OnAppearing()
		{
        }

        async void Handle_UserManagement(object sender, EventArgs e)
        {
            try
            {
                // The empty catch means a missing or failing analytics helper never stops
                // navigation; the other handlers use the same pattern.
                DependencyService.Get<IFirebaseAnalyticsHelper>().SendEvent($"LaunchUserAccount");
            }
            catch
            {}

            // False records that the account page was opened from the menu; the scan-credit
            // handler sets it to true when it redirects the user to log in.
            DataManager.LoginNotFromMenu = false;
            await Navigation.PushAsync(new UserAccount());
        }

        async void Handle_Help(object sender, EventArgs e)
        {
            try
            {
                DependencyService.Get<IFirebaseAnalyticsHelper>().SendEvent($"LaunchHelp");
            }
            catch { }

            await Navigation.PushAsync(new BridaVelHelp());
        }

        async void Handle_ManageExpenseGroups(object sender, EventArgs e)
        {
            try
            {
                DependencyService.Get<IFirebaseAnalyticsHelper>().SendEvent($"LaunchReceiptGroups");
            }
            catch { }

            // The flag is set before PushAsync, so it already holds when the new page is
            // constructed.
            DataManager.LaunchGroupFromMenu = true;
            await Navigation.PushAsync(new ExpenseGroupPage());
        }

        async void Handle_ManageExpenseEntries(object sender, EventArgs e)
        {
            try
            {
                DependencyService.Get<IFirebaseAnalyticsHelper>().SendEvent($"LaunchReceipts");
            }
            catch { }

            // Receipt entries reuse ExpenseGroupPage; the default group name and
            // LaunchEntryFromMenu tell this path apart from Handle_ManageExpenseGroups.
            DataManager.ExpenseGroupName = ExpAppDefaults.DefaultExpenseGroupName;
            DataManager.DisplayExportMessage = true;
            DataManager.LaunchEntryFromMenu = true;
            await Navigation.PushAsync(new ExpenseGroupPage());
        }

        async void Handle_LaunchChart(object sender, EventArgs e)
        {
            try
            {
                DependencyService.Get<IFirebaseAnalyticsHelper>().SendEvent($"LaunchCharts");
            }
            catch { }

            DataManager.LaunchChartFromMenu = true;
            await Navigation.PushAsync(new ExpenseChart());
        }

        async void Handle_PurchaseScanCredits(object sender, EventArgs e)
        {
            // The checks run in a fixed order: internet, pending payment, country setting, then
            // authentication. Each failing check shows an alert and returns before any later check
            // runs.
            if (!App.NetworkConnection.CheckInternet())
            {
                await DisplayAlert($"Internet", $"No internet. Please try again.", $"OK");
                return;
            }

            try
            {
                DependencyService.Get<IFirebaseAnalyticsHelper>().SendEvent($"LaunchPurchaseCredits");
            }
            catch { }

            var iapID = await ParameterDataHelper.GetParameterData(ExpAppDefaults.IAPProductIDAttribute);
            
            // When the parameter lookup returns an empty string, the pending-payment check is
            // skipped and the flow continues.
            if (iapID != String.Empty)
            {
                var purchaseHelper = new PurchaseHelper();
                var status = await purchaseHelper.CheckPurchaseStatus(iapID);
                if (status == PurchaseHelper.PaymentPendingAtt)
                {
                    await DisplayAlert($"Payment", $"{MessageHelper.PaymentPendingMessage}", $"OK");
                    return;
                }
            }

            // A receipt country equal to ReceiptCountryValue sends the user to ReceiptSettings
            // instead of the purchase page.
            if (await EntryParser.GetReceiptCountry() == ExpAppDefaults.ReceiptCountryValue)
            {
                await DisplayAlert($"Extraction Settings", $"{MessageHelper.CountrySpecificSettingsMsg}", $"OK");
                await Navigation.PushAsync(new ReceiptSettings());
                return;
            }
            
            bool isAuthenticated = true;
            AuthManager.ClaimRecord claimData = null;

            try
            {
                ToggleRunningIndicator(true, MessageHelper.AuthenticationCheckMsg);
                // The silent call uses the first cached account. With no account, or a token that
                // cannot be renewed silently, MSAL throws, and the catch treats the user as not
                // authenticated.
                var accounts = await AuthManager.AuthenticationClient.GetAccountsAsync();
                AuthManager.MSALAuthResult = await
                    AuthManager.AuthenticationClient.AcquireTokenSilent(AuthManager.Scopes,
                        accounts.FirstOrDefault()).ExecuteAsync();

                claimData = AuthManager.GetClaimRecord(AuthManager.MSALAuthResult);
                // A token with no usable claim record only asks the user to log in. This differs
                // from the exception path, which also pushes the account page.
                if (claimData == null)
                {
                    ToggleRunningIndicator(false, String.Empty);
                    await DisplayAlert($"Login", $"Please log in and try again.", $"OK");
                    return;
                }
                    
                ToggleRunningIndicator(false, String.Empty);
            }
            catch
            {
                ToggleRunningIndicator(false, String.Empty);
                isAuthenticated = false;
            }

            if (!isAuthenticated)
            {
                await DisplayAlert($"Login", $"{MessageHelper.NotLoggedInMessage}", $"OK");
                // True records that the account page was reached from the purchase flow rather
                // than from the menu.
                DataManager.LoginNotFromMenu = true;
                await Navigation.PushAsync(new UserAccount());
                return;
            }

            if (claimData != null)
                await Navigation.PushAsync(new ScanCredits(claimData.AuthId, claimData.AuthName));
            else
                await DisplayAlert($"Reload", $"BridaVel encountered and error. Please try again.", $"OK");
        }

        /// <summary>
        /// The spinner and the label are shown and hidden together; callers pass String.Empty when
        /// hiding so no stale text remains.
        /// </summary>
        void ToggleRunningIndicator(bool state, string currentActivity)
        {
            RunIndicator.IsEnabled = state;
            RunIndicator.IsVisible = state;
            RunIndicator.IsRunning = state;
            CurrentActivity.IsEnabled = state;
            CurrentActivity.IsVisible = state;
            CurrentActivity.Text = currentActivity;
        }

        public ExpAppMainMenu()
		{
			InitializeComponent();

            // The shared managers are assigned on DataManager so that pages pushed later can read
            // them.
            DataManager.UserManager = RegisteredUserManager.DefaultManager;
            DataManager.ScanPriceManager = ScanCreditPriceManager.DefaultManager;

            if (VersionTracking.IsFirstLaunchEver)
            {
                // The alert is queued on the main thread, so it runs after the constructor returns
                // and is shown on Application.Current.MainPage.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Application.Current.MainPage.DisplayAlert($"Welcome", $"{MessageHelper.WelcomeMessage}", $"OK");
                });
            }
            else
            {
                if (VersionTracking.IsFirstLaunchForCurrentBuild)
                {
                    // On the first launch of a new build, cached accounts are removed one at a
                    // time, and the list is re-read after each removal until it is empty, so the
                    // user must sign in again. Blocking on Task.Run keeps the constructor
                    // synchronous.
                    var accounts = Task.Run(async () => { return await AuthManager.AuthenticationClient.GetAccountsAsync(); }).Result;
                    while (accounts.Any())
                    {
                        var account = accounts.First();
                        Task.Run(async () => { await AuthManager.AuthenticationClient.RemoveAsync(account); }).Wait();
                        accounts = Task.Run(async () => { return await AuthManager.AuthenticationClient.GetAccountsAsync(); }).Result;
                    }
                }
            }
        }
	}
}
