/*
 * These tests drive the Settings page and its related flows: country and tax validation, category
 * management and restore, clearing temp files, database reset, factory reset, and the extraction
 * settings reached from PurchaseScanCredits. Each test may first seed tables through Scalar, then
 * runs screen steps. It then checks the ParameterData, OCRSettings and ExpenseCategory rows,
 * values read back through EntryParser, cached sign-in accounts, and files on disk. Param,
 * OpenSettings and Accounts are the shared helpers for these reads and steps.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ExpApp.Tests
{
    public class SettingsTests : PhoneTest
    {
        string Param(string attribute)
        {
            // The attribute is bound to the '?' placeholder. The stored text is returned as is,
            // for example "10.0" for TaxRate or "Empty" for an unset ReceiptCountry, as the tests
            // expect.
            return Scalar<string>("SELECT ItemValue FROM ParameterData WHERE ItemAttribute = ?", attribute);
        }

        string OpenSettings()
        {
            // The returned text is the Settings screen, read by tests that check the shown values.
            Do("tap UserWhite24.webp");
            return Do("tap Settings");
        }

        int Accounts(bool remove = false)
        {
            // This blocks on the async call. The count comes from the list fetched before removal,
            // so Accounts(remove: true) returns how many accounts there were, not zero.
            var accounts = AuthManager.AuthenticationClient.GetAccountsAsync().Result;
            if (remove) foreach (var account in accounts) AuthManager.AuthenticationClient.RemoveAsync(account).Wait();
            return accounts.Count();
        }

        [Fact]
        public async System.Threading.Tasks.Task SettingsShowStoredValuesAndSaveNewOnes()
        {
            // Scalar also runs plain UPDATE and INSERT statements here to seed stored values
            // before the page opens.
            Scalar<int>("UPDATE OCRSettings SET OCREntryEnabled = 1");
            Scalar<int>("UPDATE ParameterData SET ItemValue = 'English Language Receipt' WHERE ItemAttribute = 'ReceiptCountry'");
            Scalar<int>("UPDATE ParameterData SET ItemValue = '13.5' WHERE ItemAttribute = 'TaxRate'");
            Scalar<int>("UPDATE ParameterData SET ItemValue = '21.0' WHERE ItemAttribute = 'TaxToleranceRange'");

            string screen = OpenSettings();
            Assert.Contains("switch OCREntryEnabled: on", screen);
            Assert.Contains("picker InputReceiptCountryPicker: English Language Receipt ", screen);
            Assert.Contains("entry InputTaxRate: 13.5", screen);
            Assert.Contains("entry InputTaxToleranceRange: 21.0", screen);

            // Malaysia shows its fixed 6.0 rate. Picking English Language Receipt again brings
            // back the stored 13.5, so switching countries does not overwrite the general rate.
            Assert.Contains("entry InputTaxRate: 6.0", Do("pick InputReceiptCountryPicker Malaysia"));
            Assert.Contains("entry InputTaxRate: 13.5", Do("pick InputReceiptCountryPicker English Language Receipt"));
            // The toggle turns OCR entry off, since it was seeded on.
            Do("pick InputReceiptCountryPicker Malaysia", "type InputTaxToleranceRange 15", "toggle OCREntryEnabled");
            Assert.Contains("You have selected Malaysia. Is this correct?", Do("tap check.webp"));
            Assert.StartsWith("== User Account ==", Do("Yes"));

            Assert.Equal(0, Scalar<int>("SELECT OCREntryEnabled FROM OCRSettings"));
            Assert.Equal("Malaysia", await EntryParser.GetReceiptCountry());
            TaxData tax = await EntryParser.GetTaxData();
            // Stored percentages are read as fractions, compared to six decimal places: 6.0 gives
            // 0.06 and 15 gives 0.15.
            Assert.Equal(0.06, tax.TaxRate, 6);
            Assert.Equal(0.15, tax.TaxToleranceRange, 6);
        }

        [Theory]
        [InlineData("Malaysia", "7", "19", "Tax rate for selected country cannot be changed", "entry InputTaxRate: 6.0")]
        [InlineData("English Language Receipt", "0.9", "19", "Tax Rate cannot be less than 1% or more than 20%", "entry InputTaxRate: 10.0")]
        [InlineData("English Language Receipt", "20.5", "19", "Tax Rate cannot be less than 1% or more than 20%", "entry InputTaxRate: 10.0")]
        [InlineData("English Language Receipt", "12", "9.9", "Tolerance Range cannot be less than 10% or more than 25%", "entry InputTaxToleranceRange: 19.0")]
        [InlineData("English Language Receipt", "12", "25.5", "Tolerance Range cannot be less than 10% or more than 25%", "entry InputTaxToleranceRange: 19.0")]
        [InlineData("English Language Receipt", "", "19", "Tax Rate cannot be less than 1% or more than 20%", "entry InputTaxRate: 10.0")]
        [InlineData("English Language Receipt", "12", "abc", "Tolerance Range cannot be less than 10% or more than 25%", "entry InputTaxToleranceRange: 19.0")]
        [InlineData("English Language Receipt", "1", "10", "You have selected English Language Receipt", "entry InputTaxRate: 1")]
        [InlineData("English Language Receipt", "20", "25", "You have selected English Language Receipt", "entry InputTaxToleranceRange: 25")]
        public void SettingsTickRefusesRatesOutsideTheRules(string country, string rate, string tolerance, string alert, string shown)
        {
            OpenSettings();
            Do("pick InputReceiptCountryPicker " + country, "type InputTaxRate " + rate, "type InputTaxToleranceRange " + tolerance);
            // A refused field is reset to the shown value, 10.0 for rate or 19.0 for tolerance.
            // Accepted rows keep what was typed.
            Assert.Contains(alert, Do("tap check.webp"));
            // Accepted rows end at the confirm question and answer No, so in every row the stored
            // country and rate must stay at their defaults.
            string screen = Do(alert.StartsWith("You have") ? "No" : "OK");
            Assert.StartsWith("== Settings ==", screen);
            Assert.Contains(shown, screen);
            Assert.Equal("Empty", Param("ReceiptCountry"));
            Assert.Equal("10.0", Param("TaxRate"));
        }

        [Fact]
        public void ManageCategoriesOpensCategoriesWithoutPicking()
        {
            OpenSettings();
            string screen = Do("tap Manage");
            Assert.StartsWith("== Categories ==", screen);
            Assert.Contains("1. Entertainment", screen);
            // Tapping a row on the Categories page opened from Settings stays on the page and
            // leaves PickListItemSelected false.
            Assert.StartsWith("== Categories ==", Do("row 2"));
            Assert.False(DataManager.PickListItemSelected);
        }

        [Fact]
        public void RestoreDefaultCategoriesReplacesTheCategories()
        {
            // The seed adds Fuel and removes Meals, so the restore's effect is visible both ways.
            Scalar<int>("INSERT INTO ExpenseCategory (ExpenseCategoryName, Notes) VALUES ('Fuel', '')");
            Scalar<int>("DELETE FROM ExpenseCategory WHERE ExpenseCategoryName = 'Meals'");
            OpenSettings();
            // Answering No keeps the edited list, with Fuel still present.
            Do("tap Restore", "No");
            Assert.Equal(1, Scalar<int>("SELECT COUNT(*) FROM ExpenseCategory WHERE ExpenseCategoryName = 'Fuel'"));
            Assert.Contains("Default categories restored.", Do("tap Restore", "Yes"));
            // After Yes, the list is exactly the seven default names: Fuel is gone and Meals is
            // back.
            Assert.Equal(new[] { "Entertainment", "Meals", "Newspaper", "No Category", "Parking", "Stationeries", "Transportation" },
                Query<ExpenseCategory>("SELECT * FROM ExpenseCategory ORDER BY ExpenseCategoryName").ConvertAll(c => c.ExpenseCategoryName));
        }

        [Fact]
        public void ClearTempFilesDeletesTempFilesAndSignsOut()
        {
            Environment.SetEnvironmentVariable("DEVICE_USER_EMAIL", "clear.temp@settings.test");
            Environment.SetEnvironmentVariable("DEVICE_USER_NAME", "Clear Temp");
            // Cached accounts are removed first, so the later nonzero count proves that this
            // test's sign-in happened.
            Accounts(remove: true);
            string stage = Path.Combine(FilesFolder, "Pictures", "StagingExpApp");
            Directory.CreateDirectory(stage);
            // The stored CameraStagingFolder points at the folder created here, which is where the
            // staging files are placed.
            Scalar<int>("UPDATE ParameterData SET ItemValue = ? WHERE ItemAttribute = 'CameraStagingFolder'", stage);
            // Names beginning "Staging" resolve under the staging folder's parent. So
            // "StagingExpApp/photo.jpg" lands inside stage, and every other name lands in
            // FilesFolder.
            Func<string, string> at = f => Path.Combine(f.StartsWith("Staging") ? Path.GetDirectoryName(stage) : FilesFolder, f);
            string[] gone = { "ExpApp_G.csv", "ExpApp_G.zip", "ExpApp_G.pdf", "ExpApp_G.jpg", "StagingExpApp/StagingExpAppImage.jpg", "StagingExpApp/Pro_StagingExpAppImage.jpg" };
            // The kept names show what must survive: an ExpApp_ prefix with a txt extension, a csv
            // without the prefix, and an unrelated file in the staging folder.
            string[] kept = { "ExpApp_G.txt", "report.csv", "StagingExpApp/photo.jpg" };
            foreach (string f in gone.Concat(kept))
                File.WriteAllText(at(f), "x");

            string screen = Do("tap UserWhite24.webp", "tap UserButton");
            while (screen.Contains("[OK]")) screen = Do("OK");
            Assert.True(Accounts() > 0);
            // Clearing temp files also signs out, so the account count must drop to zero
            // afterwards.
            Assert.Contains("Temp files cleared... you have been logged out", Do("tap Settings", "tap Clear"));
            Do("OK");

            foreach (string f in gone) Assert.False(File.Exists(at(f)), f);
            foreach (string f in kept) Assert.True(File.Exists(at(f)), f);
            Assert.Equal(0, Accounts());
        }

        void AddReceiptWithPhoto()
        {
            // One receipt with a camera photo is saved, then the app returns Home. The single file
            // in ExpApp is the baseline that the reset tests expect to vanish.
            Do("tap Receipts", "OK", "tap +", "tap SnapImage", DataFile("photo2.jpg"), "type InputMerchant Kedai", "type InputAmount 9.90", "tap check.webp", "back", "OK");
            Assert.StartsWith("== BridaVel Home ==", Do("back"));
            Assert.Single(Directory.GetFiles(Path.Combine(FilesFolder, "ExpApp")));
        }

        [Fact]
        public void ResetDatabaseNeedsTwoConfirmationsAndRecreatesDefaults()
        {
            AddReceiptWithPhoto();
            Scalar<int>("UPDATE ParameterData SET ItemValue = 'Japan' WHERE ItemAttribute = 'ReceiptCountry'");
            OpenSettings();
            // The reset asks twice. Yes followed by No cancels, so the receipt survives.
            Do("tap ResetDatabase", "Yes", "No");
            Assert.Equal(1, Scalar<int>("SELECT COUNT(*) FROM ExpenseEntry"));

            Assert.Contains("Database and filesystem reset.", Do("tap ResetDatabase", "Yes", "Yes"));
            Assert.Equal(0, Scalar<int>("SELECT COUNT(*) FROM ExpenseEntry"));
            // A full reset removes entries and saved images and recreates seven categories. The
            // first group is named "Default Group", and the country returns to "Empty".
            Assert.Empty(Directory.GetFiles(Path.Combine(FilesFolder, "ExpApp")));
            Assert.Equal(7, Scalar<int>("SELECT COUNT(*) FROM ExpenseCategory"));
            Assert.Equal("Default Group", Scalar<string>("SELECT ExpenseGroupName FROM ExpenseGroup"));
            Assert.Equal("Empty", Param("ReceiptCountry"));
        }

        [Fact]
        public void FactoryResetAlsoClearsTempFilesAndRestoresOcrSetup()
        {
            AddReceiptWithPhoto();
            Scalar<int>("UPDATE OCRSettings SET OCREntryEnabled = 1, OCREngineAlias = 'Combined'");
            File.WriteAllText(Path.Combine(FilesFolder, "ExpApp_F.pdf"), "x");
            OpenSettings();
            // Declining the first prompt cancels the factory reset entirely.
            Do("tap RestoreFactoryDefaults", "No");
            Assert.Equal(1, Scalar<int>("SELECT COUNT(*) FROM ExpenseEntry"));

            // The factory reset also clears the ExpApp_ temp pdf and resets OCR to off with the
            // LSTM engine alias.
            string screen = Do("tap RestoreFactoryDefaults", "Yes", "Yes");
            Assert.Contains("Factory Reset completed.", screen);
            Assert.Contains("switch OCREntryEnabled: off", screen);
            Assert.Equal(0, Scalar<int>("SELECT COUNT(*) FROM ExpenseEntry"));
            Assert.False(File.Exists(Path.Combine(FilesFolder, "ExpApp_F.pdf")));
            Assert.Equal("LSTM", Scalar<string>("SELECT OCREngineAlias FROM OCRSettings WHERE OCREntryEnabled = 0"));
            Assert.Equal(7, Scalar<int>("SELECT COUNT(*) FROM ExpenseCategory"));
        }

        [Fact]
        public void ReceiptSettingsSavesCountryWhenNoneIsSet()
        {
            // With no country stored, the scan credits button opens Extraction Settings instead of
            // a purchase.
            Assert.Contains("alert \"Extraction Settings\"", Do("tap PurchaseScanCredits"));
            Assert.StartsWith("== Extraction Settings ==", Do("OK"));
            Do("pick InputReceiptCountryPicker Singapore", "type InputTaxRate 8", "tap check.webp");
            // On this page the confirm question comes first, and the fixed-rate refusal only
            // appears after Yes. After the refusal, the rate is reset to Singapore's 7.0.
            Assert.Contains("Tax rate for selected country cannot be changed", Do("Yes"));
            Assert.Contains("entry InputTaxRate: 7.0", Do("OK"));
            Assert.Contains("Settings saved... to change later", Do("tap check.webp", "Yes"));
            string screen = Do("OK");
            Assert.StartsWith("== BridaVel Home ==", screen);
            // A successful save logs CountrySettingsSaved with the chosen country and returns
            // Home.
            Assert.Contains("analytics: CountrySettingsSaved {SelectedCountry=Singapore}", screen);
            Assert.Equal("Singapore", Param("ReceiptCountry"));
            Assert.Equal("7.0", Param("TaxRate"));
        }

        [Fact]
        public void ReceiptSettingsKeepsGeneralRateAndRefusesOneOutOfRange()
        {
            Scalar<int>("UPDATE ParameterData SET ItemValue = 'English Language Receipt' WHERE ItemAttribute = 'ReceiptCountry'");
            Scalar<int>("UPDATE ParameterData SET ItemValue = '12.5' WHERE ItemAttribute = 'TaxRate'");
            Assert.Contains("Your country-specific setting is English Language Receipt", Do("tap Receipts", "OK", "tap ScanImage"));
            // The page opens with the stored general rate, 12.5, and switching to Malaysia and
            // back keeps it.
            Assert.Contains("entry InputTaxRate: 12.5", Do("No", "OK"));
            Do("pick InputReceiptCountryPicker Malaysia");
            Assert.Contains("entry InputTaxRate: 12.5", Do("pick InputReceiptCountryPicker English Language Receipt"));
            Do("type InputTaxRate 20.5", "tap check.webp");
            Assert.Contains("Tax Rate cannot be less than 1% or more than 20%", Do("Yes"));
            // A refused rate resets the field to 10.0, not to the stored 12.5.
            Assert.Contains("entry InputTaxRate: 10.0", Do("OK"));
            Do("type InputTaxRate abc", "tap check.webp");
            Assert.Contains("Tax Rate cannot be less than 1% or more than 20%", Do("Yes"));
            // Both refusals leave the stored rate at 12.5.
            Assert.Equal("12.5", Param("TaxRate"));
        }
    }
}
