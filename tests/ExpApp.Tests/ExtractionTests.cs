/*
 * Checks receipt extraction end to end by driving the device against a local service, and checks
 * EntryParser's amount, tax, merchant and date rules on word lists built in the test. One Service
 * instance is shared by the whole class. The constructor runs before every test: it points
 * CognitiveServicesHelper at that service, removes cached sign-in accounts and sets up a new
 * device user through environment variables. SignIn, Country and Parameter then write
 * ParameterData and the user's credit count directly through DataManager. They rely on the phone
 * that the base constructor has already started. Words turns plain text into an extraction result,
 * so the parser tests need no service call.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ComputerVision;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace ExpApp.Tests
{
    // Extraction (OCR) of receipts through the device, over the OCR stand-in, and EntryParser's rules on word lists.
    public class ExtractionTests : PhoneTest, IClassFixture<ExtractionTests.Service>
    {
        /// <summary>
        /// Class fixture, so the service starts once for all tests in this class and is stopped
        /// synchronously in Dispose after the last one.
        /// </summary>
        public class Service : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system choose a free port, so callers read the actual address from
            /// Url and not from this literal.
            /// </summary>
            readonly WebApplication app = ReadService.Start("http://127.0.0.1:0");
            /// <summary>
            /// Only the first bound address is used, and a trailing slash is appended so endpoint
            /// paths can be joined to it.
            /// </summary>
            public string Url { get { return app.Urls.First() + "/"; } }
            public void Dispose() { app.StopAsync().Wait(); }
        }

        /// <summary>
        /// Address of this test's own device user, which User() uses to find the matching record.
        /// </summary>
        readonly string email;

        public ExtractionTests(Service service)
        {
            // Reset for every test because the fixture is shared and
            // AServiceFailureDeductsNoCredit overwrites this static endpoint.
            CognitiveServicesHelper.ComputerVisionEndpoint = service.Url;
            // Clears every cached account so the next "Log in" cannot reuse a user left by an
            // earlier test.
            foreach (var account in AuthManager.AuthenticationClient.GetAccountsAsync().Result)
            {
                AuthManager.AuthenticationClient.RemoveAsync(account).Wait();
            }
            // Eight hex characters of a new GUID give each test a distinct user, so its credit
            // counts start from a new record.
            string user = Guid.NewGuid().ToString("N").Substring(0, 8);
            email = user + "@device.local";
            Environment.SetEnvironmentVariable("DEVICE_USER_EMAIL", email);
            Environment.SetEnvironmentVariable("DEVICE_USER_NAME", "Tester " + user);
        }

        /// <summary>
        /// An UPDATE only changes an existing row, so an attribute with no ParameterData row is
        /// silently left unset.
        /// </summary>
        void Parameter(string attribute, string value)
        {
            DataManager.DatabaseConnection.ExecuteAsync("UPDATE ParameterData SET ItemValue = ? WHERE ItemAttribute = ?", value, attribute).Wait();
        }

        void Country(string country, string taxRate) { Parameter("ReceiptCountry", country); Parameter("TaxRate", taxRate); }

        /// <summary>
        /// Reads the record again on each call, and Single throws if the email matches no record or
        /// more than one.
        /// </summary>
        RegisteredUser User() { return DataManager.UserManager.CurrentClient.GetTable<RegisteredUser>().ToListAsync().Result.Single(u => u.UserEmail == email); }

        // signs in a new user (10 free credits), of which `used` are used, and sets the receipts' country; back on Home
        void SignIn(int used = 0, string country = "Malaysia", string taxRate = "6.0")
        {
            // Opens User Account, signs in, dismisses the two alerts that follow and returns to
            // Home.
            Do("tap UserWhite24.webp", "tap Log in", "OK", "OK", "back");
            Country(country, taxRate);
            RegisteredUser user = User();
            user.UsedScanCredits = used;
            // Asserts the save succeeded so a test never runs against a credit balance it did not
            // set.
            Assert.True(DataManager.UserManager.SaveRegisteredUserAsync(user, false, null).Result);
        }

        /// <summary>
        /// Dismisses the list's hint alert, opens row 1 (the Default Group) and dismisses that
        /// page's alert.
        /// </summary>
        void OpenGroup() { Do("tap Receipt Groups", "OK", "row 1", "OK"); }

        /// <summary>
        /// Leaves an unsaved receipt with only an image loaded, ready for "tap ScanImage".
        /// </summary>
        void NewReceipt(string image) { OpenGroup(); Do("tap +", "tap LoadImage", DataFile(image)); }

        [Fact]
        public void ExtractionFillsTheReceiptSavesItAndUsesOneCredit()
        {
            SignIn();
            NewReceipt("receipt.png");
            // Ten free credits minus the one this extraction uses leaves 9.
            Assert.Contains("alert \"Extraction\": Remaining Extraction Credits : 9", Do("tap ScanImage", "Yes", "OK"));
            ExpenseEntry entry = Query<ExpenseEntry>("SELECT * FROM ExpenseEntry").Single();
            Assert.Equal(("KEDAI RUNCIT MAJU", 12.5, 0.71, new DateTime(2024, 3, 12)), (entry.Merchant, entry.Amount, entry.GstVat, entry.ExpenseDate));
            Assert.True(System.IO.File.Exists(entry.ImageReference));
            // The total stays at 10 while the used count rises to 1, so spending is tracked in
            // UsedScanCredits and the total is not reduced.
            Assert.Equal((10, 1), (User().TotalScanCredits, User().UsedScanCredits));
        }

        [Fact]
        public void ExtractionAsksForAnImageACountryAndASignIn()
        {
            // No sign-in and no country yet, so the checks are met one by one: image first, then
            // country settings, then login.
            OpenGroup();
            Assert.Contains(MessageHelper.NoReceiptToExtractMessage, Do("tap +", "tap ScanImage"));
            Do("OK", "tap LoadImage", DataFile("receipt.png"));
            Assert.Contains(MessageHelper.CountrySpecificSettingsMsg, Do("tap ScanImage"));
            Assert.StartsWith("== Extraction Settings ==", Do("OK"));
            Do("pick InputReceiptCountryPicker Malaysia", "tap check.webp", "Yes", "OK");
            Assert.Equal("Malaysia", Scalar<string>("SELECT ItemValue FROM ParameterData WHERE ItemAttribute = 'ReceiptCountry'"));
            // Declining the prompt after the settings were saved still leads back to Extraction
            // Settings.
            Assert.StartsWith("== Extraction Settings ==", Do("tap ScanImage", "No", "OK"));
            Assert.Contains(MessageHelper.NotLoggedInMessage, Do("back", "tap ScanImage", "Yes", "OK"));
            Assert.StartsWith("== User Account ==", Do("OK"));
        }

        [Fact]
        public void WithoutCreditsExtractionOffersThePurchase()
        {
            // All ten free credits are marked as used, so no credit remains.
            SignIn(10);
            NewReceipt("receipt.png");
            Assert.Contains("No Extraction Credits available. Would you like to purchase?", Do("tap ScanImage", "Yes", "OK"));
            Assert.StartsWith("== Purchase Extraction Credits ==", Do("Yes"));
        }

        [Fact]
        public void AServiceFailureDeductsNoCredit()
        {
            SignIn();
            NewReceipt("receipt.png");
            // The service call is expected to fail to connect here. The constructor restores the
            // real endpoint for the next test.
            CognitiveServicesHelper.ComputerVisionEndpoint = "http://127.0.0.1:1/";
            Assert.Contains("Encountered error during scanning. Your Extraction Credits were not deducted.", Do("tap ScanImage", "Yes", "OK"));
            // The failed call leaves the used count at its starting 0.
            Assert.Equal(0, User().UsedScanCredits);
        }

        [Fact]
        public void ExtractionUponImageCaptureRunsOnTheTakenPhoto()
        {
            SignIn();
            // Turns on extraction on capture, so taking a photo runs extraction at once without a
            // separate ScanImage tap.
            Do("tap UserWhite24.webp", "tap Settings", "toggle OCREntryEnabled", "tap check.webp", "Yes", "back");
            Assert.True(Scalar<bool>("SELECT OCREntryEnabled FROM OCRSettings"));
            OpenGroup();
            Assert.Contains("Remaining Extraction Credits : 9", Do("tap +", "tap SnapImage", DataFile("receipt.png"), "Yes", "OK"));
            Assert.Equal(12.5, Scalar<double>("SELECT Amount FROM ExpenseEntry"));
        }

        /// <summary>
        /// Two receipts with images and, last, one typed by hand with amount 3.00 and no image, so
        /// the ID order matches the amounts asserted later.
        /// </summary>
        void ThreeReceipts()
        {
            OpenGroup();
            Do("tap +", "tap LoadImage", DataFile("receipt.png"), "tap check.webp");
            Do("tap +", "tap LoadImage", DataFile("receipt2.png"), "tap check.webp");
            Do("tap +", "type InputMerchant Parking", "type InputAmount 3.00", "tap check.webp");
        }

        [Fact]
        public void GroupExtractionFillsEveryReceiptWithAnImage()
        {
            SignIn();
            ThreeReceipts();
            string screen = Do("tap ScanImage", "Yes", "OK");
            // Only the two receipts with images are extracted, so 10 − 2 leaves 8 credits.
            Assert.Contains("Remaining Extraction Credits : 8. Please check populated entries.", screen);
            Assert.Contains("1. KEDAI RUNCIT MAJU |", screen);
            Assert.Contains("2. KOPI TIAM SENTOSA |", screen);
            Assert.Equal(new[] { 12.5, 10.0, 3.0 }, Query<ExpenseEntry>("SELECT * FROM ExpenseEntry ORDER BY ID").Select(e => e.Amount));
            // The group total is recomputed from the extracted amounts: 12.5 + 10.0 + 3.0 = 25.5.
            Assert.Equal(25.5, Scalar<double>("SELECT TotalAmount FROM ExpenseGroup"));
            Assert.Equal(2, User().UsedScanCredits);
        }

        [Fact]
        public void GroupExtractionStopsWhenCreditsRunOut()
        {
            // Nine of ten credits are used, so one credit is available for three entries.
            SignIn(9);
            ThreeReceipts();
            Assert.Contains("No. of Entries : 3, Available Extraction Credits : 1.", Do("tap ScanImage", "Yes", "OK"));
            // Answering No to the shortage warning still extracts with the remaining credit and
            // then reports that none are left.
            Assert.Contains("No more Extraction Credits.", Do("No"));
            Assert.Contains("Remaining Extraction Credits : 0.", Do("OK"));
            // Only the first image receipt is filled. The second keeps amount 0 and the typed
            // receipt keeps 3.0, and all ten credits end up used.
            Assert.Equal(new[] { 12.5, 0.0, 3.0 }, Query<ExpenseEntry>("SELECT * FROM ExpenseEntry ORDER BY ID").Select(e => e.Amount));
            Assert.Equal(10, User().UsedScanCredits);
        }

        [Fact]
        public void IndonesianReceiptUsesDotThousands()
        {
            SignIn(0, "Indonesia", "10.0");
            NewReceipt("receipt-id.png");
            // With Indonesia chosen, dots are read as thousands separators, so the amount shows as
            // 55000 and the tax as 5000.
            Assert.Contains("entry InputMerchant: TOKO MAKMUR JAYA\nlabel: Amount\nentry InputAmount: 55000\nlabel: Tax\nentry InputGstVat: 5000\n", Do("tap ScanImage", "Yes", "OK"));
            Assert.Equal(new DateTime(2024, 8, 21), Query<ExpenseEntry>("SELECT * FROM ExpenseEntry").Single().ExpenseDate);
        }

        /// <summary>
        /// TextResult keeps the whole text while ListResult holds one word per single-space split,
        /// so a double space would give an empty word.
        /// </summary>
        static CognitiveServicesHelper.CompVisionResult Words(string text)
        {
            return new CognitiveServicesHelper.CompVisionResult
            {
                TextResult = text,
                ListResult = text.Split(' ').Select(w => new CognitiveServicesHelper.ExtractedWord { ExtractedText = w }).ToList()
            };
        }

        /// <summary>
        /// These cases show the rules: the later total-like keyword wins (Net, Due, Total), Payment
        /// and Total Qty are not amounts, and a currency word is skipped. Malaysian commas and
        /// Indonesian dots are thousands separators, and an Indonesian comma is the decimal mark.
        /// </summary>
        [Theory]
        [InlineData("Malaysia", "Net 23.50 Total 25.00", "25")]
        [InlineData("Malaysia", "Total 25.00 Net 23.50", "23.5")]
        [InlineData("Malaysia", "Total 30.00 Due 28.00", "28")]
        [InlineData("Malaysia", "Total 12.00 Payment 20.00", "12")]
        [InlineData("Malaysia", "Sub Total 10.00 Discount 1.00 Total 9.00", "9")]
        [InlineData("Malaysia", "Total Amount 8.50 Total Qty 3", "8.5")]
        [InlineData("Malaysia", "Grand Total RM 1,234.50", "1234.5")]
        [InlineData("Indonesia", "Total Rp 1.234.567", "1234567")]
        [InlineData("Indonesia", "Total 55.000,50", "55000.5")]
        public async Task AmountRules(string country, string words, string amount)
        {
            // The parser reads the country from ParameterData, so it is written before each parse.
            // The tax rate does not affect amounts.
            Country(country, "10.0");
            Assert.Equal(amount, await EntryParser.RunParseAndExtractAmount(Words(words)));
        }

        // on a phone whose decimal separator is a comma, the receipt's decimal point stays a decimal point
        [Fact]
        public async Task AmountRulesOnACommaDecimalPhone()
        {
            Country("Malaysia", "10.0");
            // Only the formatting of the result follows the phone's culture: 1,234.50 is parsed as
            // 1234.5 and returned as "1234,5".
            CultureInfo.CurrentCulture = CultureInfo.CreateSpecificCulture("de-DE");
            Assert.Equal("1234,5", await EntryParser.RunParseAndExtractAmount(Words("Grand Total RM 1,234.50")));
        }

        /// <summary>
        /// The cases show that a percentage word is skipped, and that with tolerance 10 the later
        /// 7.00 gives way to 6.10 while with 19 it wins. A value far from the rate, an empty
        /// tolerance, or "No" after the keyword gives "0.00", and "ST" counts as a tax keyword.
        /// </summary>
        [Theory]
        [InlineData("Malaysia", "19.0", "GST 6% 7.00", 100, "7")]
        [InlineData("Malaysia", "19.0", "SST 6.10 GST 7.00", 100, "7")]
        [InlineData("Malaysia", "10.0", "SST 6.10 GST 7.00", 100, "6.1")]
        [InlineData("Malaysia", "19.0", "GST 4.00", 100, "4")]
        [InlineData("Malaysia", "19.0", "GST 11.00", 100, "0.00")]
        [InlineData("Malaysia", "19.0", "GST No 6.00", 100, "0.00")]
        [InlineData("Malaysia", "", "GST 11.00", 100, "0.00")]
        [InlineData("Malaysia", "19.0", "ST 6.00", 100, "6")]
        [InlineData("Indonesia", "19.0", "PPN 5.000", 55000, "5000")]
        public async Task TaxRules(string country, string tolerance, string words, double amount, string tax)
        {
            // The rate is fixed per country (6.0 for Malaysia, 10.0 for Indonesia), so within a
            // country only the tolerance varies.
            Country(country, country == "Malaysia" ? "6.0" : "10.0");
            Parameter("TaxToleranceRange", tolerance);
            // A rejected tax is returned as "0.00", unlike accepted values, which come back
            // without trailing zeros.
            Assert.Equal(tax, await EntryParser.RunParseAndExtractTax(Words(words), amount));
        }

        /// <summary>
        /// The cases show that the merchant is three words, that "Tax Invoice" and the date are
        /// dropped, and that an explicit "Merchant Name" label overrides earlier words.
        /// </summary>
        [Theory]
        [InlineData("Tax Invoice Kedai Runcit Maju 12/03/2024", "Kedai Runcit Maju")]
        [InlineData("Kedai Runcit Maju Merchant Name Kopi Tiam Sentosa", "Kopi Tiam Sentosa")]
        public async Task MerchantRules(string words, string merchant)
        {
            MerchantName name = await EntryParser.ParseAndExtractAttributeMerchant(Words(words));
            // Joins the three parts with spaces, so each case needs a merchant of exactly three
            // words.
            Assert.Equal(merchant, name.Word1 + " " + name.Word2 + " " + name.Word3);
        }

        // {n}: today + n days; the date closest to today wins, a date 5 years or more away is ignored (today)
        [Theory]
        [InlineData("Date: 12/03/2024", "12/03/2024")]
        [InlineData("2024-03-12 10:15", "12/03/2024")]
        [InlineData("12 Mar 2024", "12/03/2024")]
        [InlineData("{-400} {-3} {40}", "{-3}")]
        [InlineData("{10} {-30}", "{10}")]
        [InlineData("01/01/2001", "{0}")]
        [InlineData("no date here", "{0}")]
        public async Task DateRules(string content, string expected)
        {
            // Every offset used by a case must be in this list. A placeholder left unreplaced
            // would keep its braces and make ParseExact throw.
            foreach (int days in new[] { -400, -30, -3, 0, 10, 40 })
            {
                // Invariant culture keeps "/" as the separator even if an earlier test changed the
                // current culture.
                string date = DateTime.Today.AddDays(days).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                content = content.Replace("{" + days + "}", date);
                expected = expected.Replace("{" + days + "}", date);
            }
            // In "{-400} {-3} {40}" the date 3 days back is closest and wins, and in "{10} {-30}"
            // the date 10 days ahead wins. A date in 2001 or no date at all falls back to today.
            TransactionDate found = await EntryParser.ParseAndExtractDateV3(content);
            Assert.Equal(DateTime.ParseExact(expected, "dd/MM/yyyy", CultureInfo.InvariantCulture),
                new DateTime(found.TransactionYear, found.TransactionMonth, found.TransactionDay));
        }
    }
}
