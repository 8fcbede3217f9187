/*
 * Checks the purchase of extraction credits. It covers the route from Home and from User Account,
 * the checks for internet, country and sign-in in that order, the price list loaded from the
 * backend's stored table, and how each store answer changes credits and pending state. The
 * constructor runs after the phone has started. It forces internet on, clears the next billing
 * answer and the selected price, removes cached accounts and sets up a new device user. Dispose
 * undoes the device overrides before quitting the phone. Available reads credits from the screen,
 * TotalCredits reads them from the backend record, and WithPrices swaps the price table for the
 * length of one action.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Plugin.InAppBilling;
using Xamarin.Essentials;
using Xunit;

namespace ExpApp.Tests
{
    /// <summary>
    /// IDisposable is listed again so that the interface maps to the new Dispose below, which then
    /// runs when the test is disposed and calls the base version itself.
    /// </summary>
    public class PurchaseTests : PhoneTest, IDisposable
    {
        const string Pending = "alert \"Payment\": " + MessageHelper.PaymentPendingMessage;

        public PurchaseTests()
        {
            EssentialsDevice.InternetOverride = true;
            BillingDevice.NextAnswer = null;
            // Resets the selected price so a pick from an earlier test does not carry over.
            DataManager.SelectedScanCreditPriceIndex = -1;
            foreach (var account in AuthManager.AuthenticationClient.GetAccountsAsync().Result)
            {
                AuthManager.AuthenticationClient.RemoveAsync(account).Wait();
            }
            string user = Guid.NewGuid().ToString("N").Substring(0, 8);
            Environment.SetEnvironmentVariable("DEVICE_USER_EMAIL", user + "@device.local");
            Environment.SetEnvironmentVariable("DEVICE_USER_NAME", "Buyer " + user);
        }

        public new void Dispose()
        {
            EssentialsDevice.InternetOverride = null;
            BillingDevice.NextAnswer = null;
            base.Dispose();
        }

        void SetCountry()
        {
            // From Home, the reload button first asks for the country. The country is then chosen,
            // saved and confirmed, ending back on Home.
            Do("tap + Reload Extraction Credits", "OK", "pick InputReceiptCountryPicker Malaysia", "tap check.webp", "Yes", "OK");
        }

        // Country set, signed in as a new user (10 free credits), on User Account
        void SignIn()
        {
            SetCountry();
            Do("tap UserWhite24.webp", "tap Log in", "OK", "OK");
        }

        static string Available(string page)
        {
            // Takes the non-blank value on the label line that follows "Available Extraction
            // Credits", allowing for CRLF line endings. It returns an empty string when no such
            // label is shown.
            return Regex.Match(page, @"label: Available Extraction Credits\r?\nlabel: (\S+)").Groups[1].Value;
        }

        static int TotalCredits()
        {
            // Reads the backend record of the signed-in user, so the check does not depend on what
            // the page shows.
            string userId = AuthManager.GetClaimRecord(AuthManager.MSALAuthResult).AuthId;
            return DataManager.UserManager.GetRegisteredUserAsync(userId).Result.TotalScanCredits;
        }

        // The backend's price table (MOBILE_SERVICES_STORE, by default $DEVICE_DATA/mobile-services) holds text for the action
        static void WithPrices(string json, Action action)
        {
            string store = Environment.GetEnvironmentVariable("MOBILE_SERVICES_STORE");
            // When the variable is unset, it falls back to a folder under DEVICE_DATA, or a
            // relative device-data folder when that is unset too.
            if (string.IsNullOrEmpty(store)) store = Path.Combine(Environment.GetEnvironmentVariable("DEVICE_DATA") ?? "device-data", "mobile-services");
            string file = Path.Combine(store, "mobile-backend.example", "ScanCreditPrice.json");
            // A null here means there was no file, so the finally block deletes it. Otherwise the
            // old text is written back, even when the action throws.
            string kept = File.Exists(file) ? File.ReadAllText(file) : null;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, json);
            try { action(); }
            finally { if (kept == null) File.Delete(file); else File.WriteAllText(file, kept); }
        }

        [Fact]
        public void HomeReloadChecksInternetCountryAndLoginThenListsPrices()
        {
            // The checks come in this order: internet first, then country settings, then login.
            EssentialsDevice.InternetOverride = false;
            Assert.Contains("alert \"Internet\": No internet.", Do("tap + Reload Extraction Credits"));
            EssentialsDevice.InternetOverride = true;
            Assert.Contains("alert \"Extraction Settings\"", Do("OK", "tap + Reload Extraction Credits"));
            Assert.StartsWith("== Extraction Settings ==", Do("OK"));
            Do("pick InputReceiptCountryPicker Malaysia", "tap check.webp", "Yes", "OK");
            Assert.Contains(MessageHelper.NotLoggedInMessage, Do("tap + Reload Extraction Credits"));
            Assert.StartsWith("== User Account ==", Do("OK"));
            Assert.StartsWith("== BridaVel Home ==", Do("tap Log in", "OK", "OK"));
            string page = Do("tap + Reload Extraction Credits");
            Assert.StartsWith("== Purchase Extraction Credits ==", page);
            // The smallest amount, 10, is picked by default, and its price is shown below the
            // picker.
            Assert.Contains("picker ScanCreditPicker: 10  [10 | 25 | 50 | 100]", page);
            Assert.Contains("label: 1.99", page);
            Assert.Equal("10", Available(page));
        }

        [Fact]
        public void UserAccountReloadNeedsLoginAndKeepsThePickedAmount()
        {
            SetCountry();
            Do("tap UserWhite24.webp");
            EssentialsDevice.InternetOverride = false;
            Assert.Contains("alert \"Internet\": No internet.", Do("tap Reload"));
            EssentialsDevice.InternetOverride = true;
            Assert.Contains("alert \"Reload\": You are not logged in.", Do("OK", "tap Reload"));
            // After 50 is picked and the page is left, reopening it shows 50 still selected with
            // its price.
            Do("OK", "tap Log in", "OK", "OK", "tap Reload", "pick ScanCreditPicker 50", "back");
            string page = Do("tap Reload");
            Assert.Contains("picker ScanCreditPicker: 50  [", page);
            Assert.Contains("label: 7.99", page);
        }

        [Fact]
        public void PricesAreListedByAmountAndABackendFailureGoesBack()
        {
            SignIn();
            // The table lists 30 before 5, yet the picker shows amounts in ascending order and
            // starts on the smallest.
            WithPrices("[{\"id\":\"a\",\"ScanCreditBatchAmount\":30,\"PricePerBatch\":5.5},{\"id\":\"b\",\"ScanCreditBatchAmount\":5,\"PricePerBatch\":1.25}]",
                () => Assert.Contains("picker ScanCreditPicker: 5  [5 | 30]", Do("tap Reload")));
            Do("back");
            // A table that cannot be read shows an error and returns to User Account.
            WithPrices("{ not a table", () =>
            {
                Assert.Contains("alert \"Purchase\": BridaVel encountered an error. Please try again.", Do("tap Reload"));
                Assert.StartsWith("== User Account ==", Do("OK"));
            });
        }

        [Fact]
        public void PurchaseWithNothingPickedAsksForAnAmount()
        {
            // Calls the purchase handler directly on the main thread with nothing picked. The
            // empty Do line then collects the alert it raised.
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() => new ScanCredits("id", "name").Handle_PurchaseClicked(null, EventArgs.Empty));
            Assert.Contains("alert \"Purchase\": You have not selected any Extraction Credit Amount.", Do(""));
        }

        [Fact]
        public void UnpaidPurchaseShowsTheStoreErrorAndAddsNothing()
        {
            SignIn();
            Do("tap Reload", "pick ScanCreditPicker 25");
            // With no billing answer set, the payment is refused and both the screen and the
            // backend keep 10 credits.
            Assert.Contains("alert \"Purchase\": BridaVel encountered an error. The payment was not accepted.", Do("tap Purchase"));
            Assert.Equal("10", Available(Do("OK")));
            Assert.Equal(10, TotalCredits());
        }

        [Fact]
        public void PaidPurchaseAddsTheAmountAndCanBeBoughtAgain()
        {
            SignIn();
            Do("tap Reload", "pick ScanCreditPicker 50");
            BillingDevice.NextAnswer = PurchaseState.Purchased;
            Assert.Contains("alert \"Purchase\": Purchase confirmed.", Do("tap Purchase"));
            // 10 free credits plus 50 bought gives 60. Buying 50 again gives 110.
            Assert.Equal("60", Available(Do("OK")));
            BillingDevice.NextAnswer = PurchaseState.Purchased;
            Assert.Equal("110", Available(Do("tap Purchase", "OK")));
            Assert.Equal(110, TotalCredits());

            // the backend cannot save the user's record: the page shows no credits the backend does not hold
            string unwritable = Path.Combine(Environment.GetEnvironmentVariable("MOBILE_SERVICES_STORE"), "mobile-backend.example", "RegisteredUser.json.tmp");
            Directory.CreateDirectory(unwritable);
            try
            {
                BillingDevice.NextAnswer = PurchaseState.Purchased;
                Assert.Contains("alert \"Purchase\": BridaVel encountered an error. Your Extraction Credits could not be updated.", Do("tap Purchase", "OK"));
                // After the failed update, the page still shows the 110 credits the backend holds.
                Assert.Equal("110", Available(Do("OK")));
            }
            finally
            {
                Directory.Delete(unwritable);
            }
        }

        [Fact]
        public void PendingPaymentBlocksReloadAndExtractionUntilTheStoreCompletesIt()
        {
            SignIn();
            Do("tap Reload");
            BillingDevice.NextAnswer = PurchaseState.PaymentPending;
            Assert.Contains("BridaVel encountered an error. Your payment is pending.", Do("tap Purchase"));
            // The pending product ID is stored in ParameterData: the prefix plus the default
            // amount, 10.
            Assert.Equal("expapp_scan_credit_10", Scalar<string>("SELECT ItemValue FROM ParameterData WHERE ItemAttribute = 'IAPProductID'"));
            BillingDevice.NextAnswer = PurchaseState.Purchased;
            // While a payment is pending, even a Purchased answer only reports that the earlier
            // payment is still being processed.
            Assert.Contains("still being processed", Do("OK", "tap Purchase"));
            // The pending alert also blocks reloading from User Account, reloading from Home and
            // scanning a receipt.
            Assert.Contains(Pending, Do("OK", "back", "tap Reload"));
            Assert.Contains(Pending, Do("OK", "back", "tap + Reload Extraction Credits"));
            Assert.Contains(Pending, Do("OK", "tap Receipts", "OK", "tap ScanImage"));
            BillingDevice.CompletePending("expapp_scan_credit_10");
            // Once the store completes the pending purchase, the purchase page opens again. The
            // total stays at 10, as the next line asserts.
            Assert.StartsWith("== Purchase Extraction Credits ==", Do("OK", "back", "back", "tap + Reload Extraction Credits"));
            Assert.Equal(10, TotalCredits());
        }

        /// <summary>
        /// Each store answer maps to one result key: no answer means PaymentInvalid, Canceled means
        /// UserCancelled, pending means the pending attribute, and Purchased means ProductConsumed.
        /// </summary>
        [Theory]
        [InlineData(null, "PaymentInvalid")]
        [InlineData(PurchaseState.Canceled, "UserCancelled")]
        [InlineData(PurchaseState.PaymentPending, PurchaseHelper.PaymentPendingAtt)]
        [InlineData(PurchaseState.Purchased, "ProductConsumed")]
        public void MakePurchaseMapsEachStoreAnswer(PurchaseState? answer, string expected)
        {
            var helper = new PurchaseHelper();
            BillingDevice.NextAnswer = answer;
            string key = helper.MakePurchase("expapp_scan_credit_25").Result;
            Assert.Equal(expected, key);
            // Every key other than the consumed one must have an entry in PurchaseErrorMessage, so
            // the page always has a message to show.
            Assert.True(key == helper.ProductConsumedString || helper.PurchaseErrorMessage.ContainsKey(key));
            // Only a pending answer leaves a pending status for the product. Every other answer
            // leaves an empty string.
            Assert.Equal(answer == PurchaseState.PaymentPending ? PurchaseHelper.PaymentPendingAtt : "",
                helper.CheckPurchaseStatus("expapp_scan_credit_25").Result);
        }
    }
}
