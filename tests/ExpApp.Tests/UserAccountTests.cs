/*
 * These tests cover the account flows: sign-in with first-time registration and credits, staying
 * signed in across a restart, logout, cancelled and password-reset sign-ins, profile edit, account
 * deletion, missing internet, a new build dropping cached accounts, and a signed-out purchase.
 * They also check AuthManager.GetClaimRecord and RegisteredUserManager directly. Each test
 * instance sets a fresh user name and matching email in process environment variables, which the
 * sign-in flow echoes back in its alerts. UserId, Backend and Accounts read the current sign-in,
 * the stored backend record and the cached account count.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Claims;
using BridaVelDevice;
using Microsoft.Identity.Client;
using Xamarin.Essentials;
using Xunit;

namespace ExpApp.Tests
{
    public class UserAccountTests : PhoneTest
    {
        /// <summary>
        /// Six hex characters from a new GUID make each instance's user distinct, so a backend
        /// record from another run is never reused.
        /// </summary>
        readonly string name = "User " + Guid.NewGuid().ToString("N").Substring(0, 6);

        public UserAccountTests()
        {
            Environment.SetEnvironmentVariable("DEVICE_USER_NAME", name);
            Environment.SetEnvironmentVariable("DEVICE_USER_EMAIL", name.Replace(' ', '.') + "@example.com");
            // Environment variables are process-wide. Clearing this one stops a browser outcome
            // set by the theory test from carrying over into later tests.
            Environment.SetEnvironmentVariable("B2C_STANDIN_BROWSER", null);
        }

        string LogIn()
        {
            // For a fresh name, sign-in shows a register alert and then a credits alert. Each OK
            // closes one of them, and the returned text is the page after both.
            Do("tap UserWhite24.webp", "tap Log in", "OK");
            return Do("OK");
        }

        /// <summary>
        /// This reads from the last sign-in result, so it is only meaningful after a login in this
        /// process.
        /// </summary>
        static string UserId => AuthManager.GetClaimRecord(AuthManager.MSALAuthResult).AuthId;
        /// <summary>
        /// This blocks on the async fetch and gives null for an unknown id, as the delete tests
        /// rely on.
        /// </summary>
        static RegisteredUser Backend(string userId) => RegisteredUserManager.DefaultManager.GetRegisteredUserAsync(userId).Result;
        static int Accounts => AuthManager.AuthenticationClient.GetAccountsAsync().Result.Count();

        [Fact]
        public void NewUserIsRegisteredWithFreeCreditsAndStaysSignedIn()
        {
            Assert.Contains("button: Log in (UserButton)", Do("tap UserWhite24.webp"));
            string screen = Do("tap Log in");
            Assert.Contains("browser: sign-in b2c_1_signupsignin", screen);
            Assert.Contains("alert \"Register\": You have been registered on BridaVel as local user " + name + ".", screen);
            Assert.Contains("10 free Extraction Credits", Do("OK"));
            Assert.Contains("label: " + name + "\nbutton: Log out (UserButton)", Do("OK"));
            RegisteredUser user = Backend(UserId);
            // A new user is stored with 10 total credits, none used, and the email from the
            // environment.
            Assert.Equal((10, 0, name.Replace(' ', '.') + "@example.com"), (user.TotalScanCredits, user.UsedScanCredits, user.UserEmail));
            Do("back");
            Assert.Contains("button: Log out (UserButton)", Do("tap UserWhite24.webp"));
        }

        [Fact]
        public void KnownUserStaysSignedInAfterRestartAndIsWelcomedBack()
        {
            LogIn();
            string userId = UserId;
            // The first instance quits before the second starts on the same data folder, so the
            // stored sign-in state is what the new instance reads.
            Phone.Quit();
            Phone again = Phone.Start(Phone.DataFolder);
            try
            {
                Assert.DoesNotContain("Welcome", again.Screen);
                Assert.Contains("label: " + name + "\nbutton: Log out (UserButton)", again.Do("tap UserWhite24.webp"));
                again.Do("tap Log out"); again.Do("Yes"); again.Do("OK");
                // After logging out and in again, the known user gets a welcome-back alert instead
                // of registration, and the backend id is unchanged.
                Assert.Contains("Welcome back to BridaVel, " + name + ".", again.Do("tap Log in"));
                Assert.Contains("button: Log out (UserButton)", again.Do("OK"));
                Assert.Equal(userId, Backend(userId).UserID);
            }
            finally
            {
                // The second instance is quit even when an assertion fails.
                again.Quit();
            }
        }

        [Fact]
        public void LogoutAsksThenRemovesEveryAccount()
        {
            LogIn();
            Do("back", "tap UserWhite24.webp");
            Assert.Contains("You are about to log out from BridaVel as " + name + ". Are you sure?", Do("tap Log out"));
            // Answering No leaves the user signed in. Yes removes every cached account, so the
            // count becomes zero.
            Assert.Contains("button: Log out (UserButton)", Do("No"));
            Assert.Contains("You have been logged out from BridaVel.", Do("tap Log out", "Yes"));
            Assert.Contains("button: Log in (UserButton)", Do("OK"));
            Assert.Equal(0, Accounts);
        }

        [Theory]
        [InlineData("cancel", "alert \"Authentication\": Operation cancelled.", "b2c_1_signupsignin")]
        [InlineData("forgot", "alert \"Change Password\": You will be logged out to complete operation.", "b2c_1_passwordreset")]
        public void CancelledOrForgottenLoginLeavesThePageLoggedOut(string browser, string alert, string lastPolicy)
        {
            Environment.SetEnvironmentVariable("B2C_STANDIN_BROWSER", browser);
            string screen = Do("tap UserWhite24.webp", "tap Log in");
            Assert.Contains(alert, screen);
            // Last picks the final browser line. This shows which sign-in policy ran last:
            // sign-up/sign-in after a cancel, and password reset after the forgot-password route.
            Assert.EndsWith("browser: sign-in " + lastPolicy, screen.Split('\n').Last(l => l.StartsWith("browser:")));
            Assert.Contains("button: Log in (UserButton)", Do("OK"));
        }

        [Fact]
        public void EditSignsInAgainRunsEditProfileThenSignsOut()
        {
            LogIn();
            Do("tap UpdateAccount");
            string screen = Do("OK");
            // Editing first signs in again and then runs the edit-profile policy, in that order,
            // before logging the user out.
            Assert.Contains("browser: sign-in b2c_1_signupsignin\nbrowser: sign-in b2c_1_editprofile", screen);
            Assert.Contains("Account details successfully updated.", screen);
            Assert.Contains("alert \"Update\": You have been logged out from BridaVel.", Do("OK"));
            Assert.Contains("button: Log in (UserButton)", Do("OK"));
            Assert.Equal(0, Accounts);
        }

        [Fact]
        public void DeleteIsRefusedLoggedOutAndAsksTwiceLoggedIn()
        {
            Assert.Contains("You will need to be logged in to remove your account.", Do("tap UserWhite24.webp", "tap Delete"));
            Do("OK", "back");
            LogIn();
            string userId = UserId;
            Do("tap Delete", "Yes");
            // The second question answered No keeps the backend record. Only Yes to both removes
            // it and signs out.
            Do("No");
            Assert.NotNull(Backend(userId));
            Assert.Contains("will be removed permanently", Do("tap Delete", "Yes"));
            Assert.Contains("You have been logged out", Do("Yes"));
            Assert.Contains("alert \"Remove\": Your account has been removed.", Do("OK"));
            Assert.Contains("button: Log in (UserButton)", Do("OK"));
            Assert.Null(Backend(userId));
            Assert.Equal(0, Accounts);
        }

        [Fact]
        public void NoInternetStopsLogin()
        {
            // Forcing no internet must stop sign-in before any account is cached. The override is
            // cleared in finally so later tests don't inherit it.
            EssentialsDevice.InternetOverride = false;
            try
            {
                Assert.Contains("alert \"Internet\": No internet. Please try again.", Do("tap UserWhite24.webp", "tap Log in"));
                Assert.Equal(0, Accounts);
            }
            finally
            {
                EssentialsDevice.InternetOverride = null;
            }
        }

        [Fact]
        public void FirstLaunchOfANewBuildRemovesCachedAccounts()
        {
            LogIn();
            Phone.Quit();
            string preferences = Path.Combine(Phone.DataFolder, "preferences.json");
            // These version values are written between Quit and Start, so the new instance reads
            // them at launch and drops the cached accounts.
            File.WriteAllText(preferences, "{\"VersionTracking.Versions\":\"0.9.0\",\"VersionTracking.Builds\":\"0.9.0.1\"}");
            Phone again = Phone.Start(Phone.DataFolder);
            try
            {
                Assert.Equal(0, Accounts);
                Assert.Contains("button: Log in (UserButton)", again.Do("tap UserWhite24.webp"));
            }
            finally
            {
                again.Quit();
            }
        }

        [Fact]
        public void SignedOutPurchaseSendsToLoginAndReturnsHome()
        {
            // A stored country skips the Extraction Settings prompt, so the button reaches the
            // not-logged-in message instead.
            ParameterDataHelper.UpdateParameterData(ExpAppDefaults.ReceiptCountryAttribute, "Malaysia").Wait();
            Assert.Contains(MessageHelper.NotLoggedInMessage, Do("tap PurchaseScanCredits"));
            Assert.StartsWith("== User Account ==", Do("OK"));
            Do("tap Log in", "OK");
            Assert.StartsWith("== BridaVel Home ==", Do("OK"));
            // After a login started from the purchase, the app returns Home and LoginNotFromMenu
            // is false again.
            Assert.False(DataManager.LoginNotFromMenu);
        }

        static AuthenticationResult Result(params (string Type, string Value)[] claims)
        {
            // Only the claims vary between cases. The token, times, scope and other constructor
            // arguments are fixed values.
            var principal = new ClaimsPrincipal(new ClaimsIdentity(claims.Select(c => new Claim(c.Type, c.Value))));
            return new AuthenticationResult("token", false, null, DateTimeOffset.Now, DateTimeOffset.Now, null, null, null,
                new[] { "scope" }, Guid.Empty, claimsPrincipal: principal);
        }

        [Fact]
        public void GetClaimRecordReadsTheUserOrGivesNull()
        {
            // When both are present, oid is taken over sub for AuthId, and the newUser text "True"
            // becomes true.
            var full = AuthManager.GetClaimRecord(Result(("oid", "o1"), ("sub", "s1"), ("name", "Ann"), ("emails", "a@x.com"), ("idp", "facebook.com"), ("newUser", "True")));
            Assert.Equal(("o1", "Ann", "a@x.com", "facebook.com", true), (full.AuthId, full.AuthName, full.AuthEmail, full.IdentityProvider, full.NewUser));
            var local = AuthManager.GetClaimRecord(Result(("sub", "s1"), ("name", "Ann")));
            // Without oid, sub becomes AuthId. With no emails the email is null, and with no idp
            // the provider is "local".
            Assert.Equal(("s1", null, "local", false), (local.AuthId, local.AuthEmail, local.IdentityProvider, local.NewUser));
            // With neither oid nor sub, no record is made, and a null result also gives null.
            Assert.Null(AuthManager.GetClaimRecord(Result(("name", "Ann"), ("emails", "a@x.com"))));
            Assert.Null(AuthManager.GetClaimRecord(null));
        }

        [Fact]
        public void BackendStoreFiltersInsertsUpdatesAndDeletes()
        {
            var manager = RegisteredUserManager.DefaultManager;
            string a = Guid.NewGuid().ToString(), b = Guid.NewGuid().ToString();
            var userA = new RegisteredUser { UserID = a, UserEmail = "a@x.com", IdentityProvider = "local", TotalScanCredits = 0 };
            // A ClaimRecord marked as a new user gives 10 credits even though TotalScanCredits was
            // set to 0. An ordinary record keeps 0.
            Assert.True(manager.SaveRegisteredUserAsync(userA, true, new AuthManager.ClaimRecord { NewUser = true }).Result);
            Assert.True(manager.SaveRegisteredUserAsync(new RegisteredUser { UserID = b }, true, new AuthManager.ClaimRecord()).Result);
            Assert.Null(manager.GetRegisteredUserAsync(Guid.NewGuid().ToString()).Result);
            RegisteredUser storedA = manager.GetRegisteredUserAsync(a).Result, storedB = manager.GetRegisteredUserAsync(b).Result;
            Assert.Equal((a, 10, "a@x.com"), (storedA.UserID, storedA.TotalScanCredits, storedA.UserEmail));
            Assert.Equal((b, 0), (storedB.UserID, storedB.TotalScanCredits));
            Assert.NotEqual(storedA.Id, storedB.Id);

            storedA.UsedScanCredits = 3;
            // Saving the object read back from the store updates it. Saving the originally built
            // userA returns false and leaves the stored value at 3.
            Assert.True(manager.SaveRegisteredUserAsync(storedA, false, null).Result);
            Assert.Equal(3, manager.GetRegisteredUserAsync(a).Result.UsedScanCredits);
            userA.UsedScanCredits = 9;
            Assert.False(manager.SaveRegisteredUserAsync(userA, false, null).Result);
            Assert.Equal(3, manager.GetRegisteredUserAsync(a).Result.UsedScanCredits);

            Assert.True(manager.DeleteRegisteredUserAsync(storedA).Result);
            Assert.Null(manager.GetRegisteredUserAsync(a).Result);
            // A second delete of the same record returns false, and user b stays until it is
            // removed at the end.
            Assert.False(manager.DeleteRegisteredUserAsync(storedA).Result);
            Assert.Equal(b, manager.GetRegisteredUserAsync(b).Result.UserID);
            manager.DeleteRegisteredUserAsync(storedB).Wait();
        }
    }
}
