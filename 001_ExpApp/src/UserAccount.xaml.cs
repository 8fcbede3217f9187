/*
 * Runs the account page. It checks sign-in through MSAL silent token acquisition and falls back to
 * interactive prompts, then looks up or creates the user's registration through
 * DataManager.UserManager. It also drives logout, profile edit, password reset, account removal
 * and the scan-credit reload. Static state is shared through AuthManager (MSALAuthResult,
 * AuthenticatedUserName) and DataManager (BackFromSignin, LoginNotFromMenu). Every completed flow
 * calls AssignLoginState, which writes the login state into UserButton's text.
 * Handle_SignInLogInOut and Handle_RemoveAccount later read that text to decide what to do, so the
 * button text serves as the page's record of whether the user is logged in.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Xamarin.Forms;
using Microsoft.Identity.Client;
using Microcharts;
using Newtonsoft.Json;
using System.Threading.Tasks;
using SkiaSharp;
using Color = Xamarin.Forms.Color;

namespace ExpApp
{
    public partial class UserAccount : ContentPage
    {
        public UserAccount()
        {
            // Builds the XAML controls (UserButton, LoginUserName, RunningIndicator,
            // CurrentActivity). Every other method here touches them, so this must run first.
            InitializeComponent();
        }

        /// <summary>
        /// Runs each time the page is shown. It re-derives the login state from the MSAL token
        /// cache instead of trusting the last button text.
        /// </summary>
        protected async override void OnAppearing()
        {
            // Interactive flows set this flag before opening the sign-in UI, because the page
            // reappears when that UI closes. The check is skipped once so it does not race the
            // flow that is still finishing; the flag is cleared so the next appearance checks
            // again.
            if(DataManager.BackFromSignin)
            {
                DataManager.BackFromSignin = false;
                return;
            }

            // Starts true and is cleared only in the catch. Any exception from reading the cache
            // or acquiring the token silently, such as having no cached account, therefore means
            // "not logged in" rather than an error.
            bool isAuthenticated = true;
            AuthManager.ClaimRecord claimRecord = null;
            try
            {
                ToggleRunningIndicator(true, MessageHelper.AuthenticationCheckMsg);
                var accounts = await AuthManager.AuthenticationClient.GetAccountsAsync();
                // Uses the first cached account. The result is kept in the static
                // AuthManager.MSALAuthResult so other pages can reuse the token.
                AuthManager.MSALAuthResult = await AuthManager.AuthenticationClient.AcquireTokenSilent(AuthManager.Scopes, accounts.FirstOrDefault()).ExecuteAsync();
                claimRecord = AuthManager.GetClaimRecord(AuthManager.MSALAuthResult);
                // A null claim record means the token result could not be turned into user claims.
                // This is treated as an error, distinct from simply being logged out.
                if(claimRecord == null)
                {
                    ToggleRunningIndicator(false, string.Empty);
                    await DisplayAlert("Athentication", "BridaVel encountered an error. Please try again.", "OK");
                    AssignLoginState(false);
                    return;
                }
                ToggleRunningIndicator(false, string.Empty);
            }
            catch
            {
                ToggleRunningIndicator(false, string.Empty);
                isAuthenticated = false;  
            }

            if(isAuthenticated)
            {
                // claimRecord is non-null here because the null case returned inside the try, and
                // the exception case left isAuthenticated false.
                RegisteredUser registeredUser = null; string userId = claimRecord.AuthId; string userEmail = claimRecord.AuthEmail; string identityProvider = claimRecord.IdentityProvider;
                ToggleRunningIndicator(true, MessageHelper.RegistrationCheckMsg);
                // Has three outcomes. Null means not registered. A record whose UserID equals
                // AuthManager.DataOpsErrorString signals a data-access failure. Anything else is
                // an existing registration.
                registeredUser = await DataManager.UserManager.GetRegisteredUserAsync(userId);
                ToggleRunningIndicator(false, string.Empty);
                if(registeredUser != null)
                {
                    if(registeredUser.UserID == AuthManager.DataOpsErrorString)
                    {
                        await DisplayAlert("Athentication", "BridaVel encountered an error. Please try again.", "OK");
                        // On a data error the page is popped off the navigation stack as well as
                        // being marked logged out.
                        AssignLoginState(false); await Navigation.PopAsync(); return;
                    }

                    AuthManager.AuthenticatedUserName = claimRecord?.AuthName; AssignLoginState(true); return;
                }
                else
                {
                    // A first-time user gets a new record with null Id, zero total and used
                    // credits, and a subscription start of today.
                    registeredUser = new RegisteredUser { Id = null, UserID = userId, UserEmail = userEmail, IdentityProvider=identityProvider, TotalScanCredits = 0, UsedScanCredits = 0, SubscriptionStartDate = DateTime.Today };
                    ToggleRunningIndicator(true, "Saving registration...");
                    bool status = await DataManager.UserManager.SaveRegisteredUserAsync(registeredUser, true, claimRecord);
                    ToggleRunningIndicator(false, string.Empty);
                    if (!status)
                    {
                        await DisplayAlert("Athentication", "BridaVel encountered an error. Please try again.", "OK");
                        AssignLoginState(false); await Navigation.PopAsync(); return;
                    }

                    AuthManager.AuthenticatedUserName = claimRecord?.AuthName; AssignLoginState(true); return;
                }
            }
            // Reached only when silent acquisition threw, so the page shows the logged-out state.
            AssignLoginState(false);
        }

        /// <summary>
        /// Picks the account whose ObjectId, cut at the first '.', ends with the lower-cased policy
        /// name. For example, "xyz-b2c_1_signin.tenant" becomes "xyz-b2c_1_signin", which matches
        /// policy "B2C_1_SignIn". Returns null when nothing matches; a null policy throws at
        /// ToLower.
        /// </summary>
        IAccount GetAccountByPolicy(IEnumerable<IAccount> accounts, string policy)
        {
            foreach (var account in accounts)
            {
                string userIdentifier = account.HomeAccountId.ObjectId.Split('.')[0];
                if (userIdentifier.EndsWith(policy.ToLower())) return account;
            }
            return null;
        }

        async Task LogoutExpApp()
        {
            ToggleRunningIndicator(true, "Logging out...");
            var _accounts = await AuthManager.AuthenticationClient.GetAccountsAsync();
            // Re-reads the cache after each removal instead of iterating one snapshot, and stops
            // only when the cache reports no accounts.
            while (_accounts.Any())
            {
                await AuthManager.AuthenticationClient.RemoveAsync(_accounts.FirstOrDefault());
                _accounts = await AuthManager.AuthenticationClient.GetAccountsAsync();
            }
            ToggleRunningIndicator(false, string.Empty);
            // Clearing the MSAL cache does not end a session held by an external identity
            // provider's site, hence the manual sign-out advice.
            await DisplayAlert("Logout", "You have been logged out from BridaVel. If you had signed in as a Facebook user, please launch Google Chrome, go to Facebook Login and sign out from there.", "OK");
            AssignLoginState(false);
        }

        /// <summary>
        /// Tries a silent token first and, failing that, an interactive sign-in with an account
        /// picker. It then registers or welcomes the user.
        /// </summary>
        async Task LoginSignupExpApp()
        {
            AuthManager.ClaimRecord claimRecord = null;
            
            bool isAuthenticated = true;
            try
            {
                ToggleRunningIndicator(true, MessageHelper.AuthenticationCheckMsg);
                var accounts = await AuthManager.AuthenticationClient.GetAccountsAsync();
                AuthManager.MSALAuthResult = await AuthManager.AuthenticationClient.AcquireTokenSilent(AuthManager.Scopes, accounts.FirstOrDefault()).ExecuteAsync();
                claimRecord = AuthManager.GetClaimRecord(AuthManager.MSALAuthResult);
                if (claimRecord == null)
                {
                    ToggleRunningIndicator(false, string.Empty);
                    await DisplayAlert("Athentication", "BridaVel encountered an error. Please try again.", "OK");
                    AssignLoginState(false);
                    return;
                }
                ToggleRunningIndicator(false, string.Empty);
            }
            catch
            {
                // The indicator is left on here because the interactive branch below immediately
                // re-shows it with new text.
                isAuthenticated = false;  
            }

            if(!isAuthenticated)
            {
                try
                {
                    // Set before the prompt so that OnAppearing, fired when the sign-in UI closes,
                    // does not run its own check over this flow.
                    DataManager.BackFromSignin = true;
                    ToggleRunningIndicator(true, "Processing authentication...");
                    AuthManager.MSALAuthResult = await AuthManager.AuthenticationClient
                                    .AcquireTokenInteractive(AuthManager.Scopes)
                                    .WithPrompt(Prompt.SelectAccount)
                                    .WithParentActivityOrWindow(AuthManager.UIParent)
                                    .ExecuteAsync();
                    claimRecord = AuthManager.GetClaimRecord(AuthManager.MSALAuthResult);
                    if(claimRecord == null)
                    {
                        ToggleRunningIndicator(false, string.Empty);
                        await DisplayAlert("Athentication", "BridaVel encountered an error. Please try again.", "OK");
                        AssignLoginState(false); return;
                    }
                    ToggleRunningIndicator(false, string.Empty);
                }
                catch (MsalException ex)
                {
                    ToggleRunningIndicator(false, string.Empty);
                    // An MSAL error whose message contains this code is routed to the
                    // password-reset flow instead of being reported as a failure.
                    if (ex.Message != null && ex.Message.Contains("AADB2C90118"))
                    {
                        // Whatever the reset returns, the page is then marked logged out below.
                        // The user is told to expect this.
                        AuthManager.MSALAuthResult = await OnForgotPassword();
                        if (AuthManager.MSALAuthResult == null) { await DisplayAlert("Change Password", "Operation did not complete.","OK"); }
                        else await DisplayAlert("Change Password", "You will be logged out to complete operation.", "OK");
                    }
                    else if (ex.ErrorCode != "authentication_canceled")
                    {
                        await DisplayAlert("Authentication", "Operation did not complete. Please try again.", "OK");
                    }
                    else await DisplayAlert("Authentication", "Operation cancelled.", "OK");
                    // When login was started from another page rather than the menu, the flag is
                    // cleared and this page is popped so the user returns there. This happens on
                    // failure as well as on success.
                    AssignLoginState(false); if (DataManager.LoginNotFromMenu) { DataManager.LoginNotFromMenu = false; await Navigation.PopAsync(); }
                    return;
                }
            }

            if (claimRecord != null)
            {
                RegisteredUser registeredUser = null; string userId = claimRecord.AuthId; string userEmail = claimRecord.AuthEmail; string identityProvider = claimRecord.IdentityProvider;
                ToggleRunningIndicator(true, MessageHelper.RegistrationCheckMsg);  
                // Same three-way result as in OnAppearing: null, error sentinel, or existing user.
                registeredUser = await DataManager.UserManager.GetRegisteredUserAsync(userId);
                ToggleRunningIndicator(false, string.Empty);
                if (registeredUser != null)
                {
                    if (registeredUser.UserID == AuthManager.DataOpsErrorString)
                    {
                        await DisplayAlert("Login", "BridaVel encountered an error. Please try again.", "OK");
                        AssignLoginState(false); return;
                    }

                    // Logs in and, as on every success path here, returns to the calling page when
                    // LoginNotFromMenu is set.
                    await DisplayAlert("Login", "Welcome back to BridaVel, " + claimRecord.AuthName + ".", "OK"); AuthManager.AuthenticatedUserName = claimRecord?.AuthName; AssignLoginState(true); if (DataManager.LoginNotFromMenu) { DataManager.LoginNotFromMenu = false; await Navigation.PopAsync(); }
                    return;
                }
                else
                {
                    // The record is created with zero credits, so any credit grant mentioned to
                    // the user happens outside this method.
                    registeredUser = new RegisteredUser { Id = null, UserID = userId, UserEmail = userEmail, IdentityProvider = identityProvider, TotalScanCredits = 0, UsedScanCredits = 0, SubscriptionStartDate = DateTime.Today };
                    ToggleRunningIndicator(true, "Saving registration...");
                    bool status = await DataManager.UserManager.SaveRegisteredUserAsync(registeredUser, true, claimRecord);
                    ToggleRunningIndicator(false, string.Empty);
                    if(!status)
                    {
                        await DisplayAlert("Register", "Registration failed. Please try again.", "OK"); AssignLoginState(false);
                        return;
                    }
                    await DisplayAlert("Register", "You have been registered on BridaVel as " + claimRecord.IdentityProvider + " user " +
                                claimRecord.AuthName + ".", "OK");
                    // NewUser comes from the claim record, not from this page. It only controls
                    // whether the free-credit message is shown.
                    if (claimRecord.NewUser)
                    {
                        await DisplayAlert("Register", "As you are a newly registered user, 10 free Extraction Credits have been loaded into your account.",
                                            "OK");
                    }
                    AuthManager.AuthenticatedUserName = claimRecord.AuthName; AssignLoginState(true); 
                    if (DataManager.LoginNotFromMenu) { DataManager.LoginNotFromMenu = false; await Navigation.PopAsync(); }
                    return;
                }
            }
            else
            {
                await DisplayAlert("Login", "Authentication operation did not complete.", "OK");
                AssignLoginState(false);
            }
        }

        /// <summary>
        /// Runs its checks in order: internet, pending in-app purchase, receipt-country setting,
        /// then authentication. It opens ScanCredits only if every check passes.
        /// </summary>
        private async void Handle_ScanCreditsReload(object sender, EventArgs e)
        {
            
            if (!App.NetworkConnection.CheckInternet())
            {
                await DisplayAlert("Internet", "No internet. Please try again.", "OK"); return;
            }

            string productID = await ParameterDataHelper.GetParameterData(ExpAppDefaults.IAPProductIDAttribute);
            // An empty product ID skips the purchase check entirely rather than blocking the
            // reload.
            if (productID != string.Empty)
            {
                PurchaseHelper ph = new PurchaseHelper();
                var paymentStatus = await ph.CheckPurchaseStatus(productID);
                // A purchase still pending for this product blocks a new reload so it is not
                // bought twice while unresolved.
                if (paymentStatus == PurchaseHelper.PaymentPendingAtt)
                {
                    await DisplayAlert("Payment", MessageHelper.PaymentPendingMessage, "OK"); return;
                }
            }

            string receiptCountryValue = await EntryParser.GetReceiptCountry();
            
            // While the stored receipt country still equals the default value, the user is sent to
            // ReceiptSettings instead of the reload page.
            if (receiptCountryValue == ExpAppDefaults.ReceiptCountryValue)
            {
                await DisplayAlert("Extraction Settings", MessageHelper.CountrySpecificSettingsMsg, "OK");
                await Navigation.PushAsync(new ReceiptSettings());
            }

            else
            {
                bool isAuthenticated = true; AuthManager.ClaimRecord claimRecord = null;
                try
                {
                    ToggleRunningIndicator(true, MessageHelper.AuthenticationCheckMsg);
                    var accounts = await AuthManager.AuthenticationClient.GetAccountsAsync();
                    AuthManager.MSALAuthResult = await AuthManager.AuthenticationClient.AcquireTokenSilent(AuthManager.Scopes, accounts.FirstOrDefault()).ExecuteAsync();
                    claimRecord = AuthManager.GetClaimRecord(AuthManager.MSALAuthResult);
                    if(claimRecord == null)
                    {
                        ToggleRunningIndicator(false, string.Empty);
                        // A null claim record returns here without changing the login state,
                        // unlike the other flows.
                        await DisplayAlert("Login", "Please log in and try again.", "OK");
                        return;
                    }
                    ToggleRunningIndicator(false, string.Empty);
                }
                catch
                {
                    ToggleRunningIndicator(false, string.Empty);
                    isAuthenticated = false;
                }

                if (!isAuthenticated) await DisplayAlert("Reload", "You are not logged in. Please log in and try again.", "OK");
                else
                {
                    if(claimRecord != null)
                    {
                        // ScanCredits receives the user's AuthId and display name from the freshly
                        // acquired token.
                        await Navigation.PushAsync(new ScanCredits(claimRecord.AuthId, claimRecord.AuthName));  
                    }
                    else
                    {
                        await DisplayAlert("Login", "BridaVel encountered and error. Please try again.", "OK");
                    }
                }
            }
        }

        private async void Handle_SignInLogInOut(object sender, EventArgs e)
        {
            if (!App.NetworkConnection.CheckInternet())
            {
                await DisplayAlert("Internet", "No internet. Please try again.", "OK");
                return;
            }
            // The button text set by AssignLoginState decides between logging out and logging in.
            if(UserButton.Text == AuthManager.LogoutButtonText)
            {
                // Logout needs an explicit "Yes". Answering "No" leaves the cache and state
                // untouched.
                bool userChoice = await DisplayAlert("Logout", "You are about to log out from BridaVel as " + AuthManager.AuthenticatedUserName + ". Are you sure?", "Yes", "No");
                if (!userChoice) return;
                await LogoutExpApp();
            }
            else
            {
                await LoginSignupExpApp();
            }
        }

        /// <summary>
        /// Runs an interactive prompt against the password-reset authority. An MsalException
        /// becomes a null result, which callers report as "did not complete"; other exceptions
        /// propagate to the caller.
        /// </summary>
        async Task<AuthenticationResult> OnForgotPassword()
        {
            try
            {
                DataManager.BackFromSignin = true;
                return await AuthManager.AuthenticationClient
                    .AcquireTokenInteractive(AuthManager.Scopes)
                    .WithPrompt(Prompt.SelectAccount)
                    .WithB2CAuthority(AuthManager.ResetPasswordAuthority)
                    .WithParentActivityOrWindow(AuthManager.UIParent)
                    .ExecuteAsync();
            }
            catch (MsalException)
            {
                return null;
            }
        }

        /// <summary>
        /// Clears the cache, signs the user in interactively, runs the edit-profile authority
        /// without prompting, then clears the cache again and shows the logged-out state.
        /// </summary>
        public async void Handle_UpdateAccount(object sender, EventArgs e)
        {
            await DisplayAlert("Update", "If you are signed in, you will be logged out as part of the update operations.", "OK");
            ToggleRunningIndicator(true, "Update operations in progress...");
            var accounts = await AuthManager.AuthenticationClient.GetAccountsAsync();
            // The cache is emptied first so the interactive sign-in below starts with no
            // remembered account.
            while (accounts.Any())
            {
                await AuthManager.AuthenticationClient.RemoveAsync(accounts.FirstOrDefault());
                accounts = await AuthManager.AuthenticationClient.GetAccountsAsync();
            }
            try
            {
                DataManager.BackFromSignin = true;
                AuthManager.MSALAuthResult = await AuthManager.AuthenticationClient
                        .AcquireTokenInteractive(AuthManager.Scopes)
                        .WithPrompt(Prompt.SelectAccount)
                        .WithParentActivityOrWindow(AuthManager.UIParent)
                        .ExecuteAsync();
                // A null claim record returns without calling AssignLoginState, although the cache
                // was already emptied above.
                if (AuthManager.GetClaimRecord(AuthManager.MSALAuthResult) == null)
                {
                    ToggleRunningIndicator(false, string.Empty);
                    await DisplayAlert("Login", "BridaVel encountered an error. Please try again.", "OK");
                    return;
                }
            }
            catch (MsalException ex)
            {
                ToggleRunningIndicator(false, string.Empty);
                if (ex.Message != null && ex.Message.Contains("AADB2C90118"))
                {
                    // Same reset routing as in LoginSignupExpApp. It ends with the page marked
                    // logged out.
                    AuthManager.MSALAuthResult = await OnForgotPassword();
                    if (AuthManager.MSALAuthResult == null) { await DisplayAlert("Change Password", "Operation did not complete.", "OK"); }
                    else await DisplayAlert("Change Password", "You will be logged out to complete operation.", "OK");
                }
                else if (ex.ErrorCode != "authentication_canceled")
                {
                    await DisplayAlert("Update", "Operation did not complete. Please try again.", "OK");
                }
                else await DisplayAlert("Update", "Operation cancelled.", "OK");
                AssignLoginState(false);
                return;
            }
            try
            {
                DataManager.BackFromSignin = true;
                // Re-read because the sign-in above repopulated the cache. The first account is
                // the one just signed in, and Prompt.NoPrompt relies on it being present.
                accounts = await AuthManager.AuthenticationClient.GetAccountsAsync();
                AuthManager.MSALAuthResult = await AuthManager.AuthenticationClient
                        .AcquireTokenInteractive(AuthManager.Scopes)
                        .WithAccount(accounts.FirstOrDefault())
                        .WithPrompt(Prompt.NoPrompt)
                        .WithB2CAuthority(AuthManager.EditProfileAuthority)
                        .WithParentActivityOrWindow(AuthManager.UIParent)
                        .ExecuteAsync();
                await DisplayAlert("Update", "Account details successfully updated. You will now be logged out to complete the update operation.", "OK");

                // The loop starts from the list read before the edit-profile call, then refreshes
                // after each removal until the cache is empty.
                while (accounts.Any())
                {
                    await AuthManager.AuthenticationClient.RemoveAsync(accounts.FirstOrDefault());
                    accounts = await AuthManager.AuthenticationClient.GetAccountsAsync();
                }
                ToggleRunningIndicator(false, string.Empty);
                await DisplayAlert("Update", "You have been logged out from BridaVel.", "OK");
                AssignLoginState(false);
            }
            catch
            {
                // Catches any exception from the edit or logout steps. The login state is not
                // reset here, so the button may still show logout.
                ToggleRunningIndicator(false, string.Empty);
                await DisplayAlert("Update", "Update did not complete.", "OK");
            }
        }

        /// <summary>
        /// Needs a valid silent token. It asks for two confirmations, then deletes the registration
        /// in the data store before clearing the local MSAL cache.
        /// </summary>
        public async Task RemoveUserRegistration()
        {
            AuthManager.ClaimRecord claimRecord = null;
            bool isAuthenticated = true;
            try
            {
                ToggleRunningIndicator(true, MessageHelper.AuthenticationCheckMsg);
                var accounts = await AuthManager.AuthenticationClient.GetAccountsAsync();
                AuthManager.MSALAuthResult = await AuthManager.AuthenticationClient.AcquireTokenSilent(AuthManager.Scopes, accounts.FirstOrDefault()).ExecuteAsync();
                claimRecord = AuthManager.GetClaimRecord(AuthManager.MSALAuthResult);
                if (claimRecord == null)
                {
                    ToggleRunningIndicator(false, string.Empty);
                    await DisplayAlert("Remove", "BridaVel encountered an error during authentication. Please log in and try again.", "OK");
                    AssignLoginState(false);
                    return;
                }
                ToggleRunningIndicator(false, string.Empty);
            }
            catch
            {
                isAuthenticated = false;
            }
            // A silent-acquisition failure is reported as an expired session and the page switches
            // to the logged-out state.
            if(!isAuthenticated)
            {
                await DisplayAlert("Login", MessageHelper.SessionExpiredMessage, "OK");
                AssignLoginState(false);
                return;
            }

            RegisteredUser registeredUser = null;
            if (claimRecord != null)
            {
                // Both prompts must be answered "Yes"; either "No" returns with nothing changed.
                bool userConsent = await DisplayAlert("Remove", "Are you sure you want to remove " + claimRecord.AuthName + "'s account?", "Yes", "No");
                if (!userConsent) return;
                userConsent = await DisplayAlert("Remove", "Any subscription and/or purchase for " + claimRecord.AuthName + " will be removed permanently. Are you sure?", "Yes", "No");
                if (!userConsent) return;
                string userId = claimRecord.AuthId;
                ToggleRunningIndicator(true, "Check registration status...");
                registeredUser = await DataManager.UserManager.GetRegisteredUserAsync(userId);
                ToggleRunningIndicator(false, string.Empty);
                if (registeredUser != null)
                {
                    // The error sentinel aborts before any deletion is attempted.
                    if (registeredUser.UserID == AuthManager.DataOpsErrorString) { await DisplayAlert("Remove", "Account removal failed. Please try again.", "OK"); return; }
                    ToggleRunningIndicator(true, "Removing registration on transaction database...");
                    bool status = await DataManager.UserManager.DeleteRegisteredUserAsync(registeredUser);
                    // If the database delete fails, the method returns before logout, so the user
                    // stays logged in with the registration intact.
                    if (!status) { ToggleRunningIndicator(false, string.Empty); await DisplayAlert("Remove", "Account removal failed. Please try again.", "OK"); return; }
                    ToggleRunningIndicator(false, string.Empty);
                    // LogoutExpApp shows its own logout alert, so the user sees that alert before
                    // the removal confirmation.
                    await LogoutExpApp();
                    await DisplayAlert("Remove", "Your account has been removed.", "OK");

                    AssignLoginState(false); return;
                }
                else
                {
                    // Being authenticated but unregistered is reported, and the page is still set
                    // to logged out.
                    await DisplayAlert("Remove", "You have not been registered on BridaVel.", "OK");
                    AssignLoginState(false); return;
                }
            }
            else
            {
                await DisplayAlert("Remove", "BridaVel encountered an error. Please log in and try again.", "OK");
                AssignLoginState(false);
            }
        }

        public async void Handle_RemoveAccount(object sender, EventArgs e)
        {
            // The login button text means no user is logged in, so removal is refused before any
            // token call is made.
            if(UserButton.Text == AuthManager.LoginButtonText)
            {
                await DisplayAlert("Remove", "You will need to be logged in to remove your account. Please log in and try again.", "OK");
                return;
            }
            
            await RemoveUserRegistration();
        }

        async void Handle_ManageSettings(object sender, System.EventArgs e)
        {
            await Navigation.PushAsync(new SettingsPage());
        }

        /// <summary>
        /// Shows or hides the spinner and status label together. The text is set even when hiding,
        /// so callers pass string.Empty to clear it.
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

        /// <summary>
        /// Sets the name label and the button text. The button text is what the sign-in/out and
        /// removal handlers read as the current login state.
        /// </summary>
        private void AssignLoginState(bool isLogin)
        {
            if(isLogin)
            {
                LoginUserName.Text = AuthManager.AuthenticatedUserName;
                UserButton.Text = AuthManager.LogoutButtonText; return;
            }
            LoginUserName.Text = string.Empty;
            UserButton.Text = AuthManager.LoginButtonText; return;
        }
    }
}
