/*
 * Seeds and resets the app's local SQLite tables and clears leftover files and signed-in accounts.
 * Each seeding method can drop and recreate one table, then polls sqlite_master every 100 ms until
 * that table is listed, then inserts rows from a static default list built from the public fields.
 * ClearTempFiles deletes exported files by name pattern, staging camera images in the folder
 * stored in ParameterData, and every cached account. ResetDatabaseAndFiles deletes expense images,
 * drops four tables, calls CreateTables and clears accounts the same way. All methods await each
 * statement on the shared DatabaseConnection in turn, and the static fields also hold tax-rate
 * bounds, per-country tax defaults and OCR engine aliases.
 */
using ExpApp;
using Microsoft.Identity.Client;
using SQLite;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static ExpApp.DataManager;

namespace ExpApp // PROD: this is ExpApp
{
    /// <summary>
    /// Static field initializers run in textual order, so every list below only sees the values of
    /// fields declared above it; moving a list above a field it reads would leave that entry null.
    /// </summary>
    public static class ExpAppDefaults
    {

        public static bool DefaultOCREntryEnabled = false;
        /// <summary>
        /// This alias must be one of the keys of OCREngineOption; "LSTM" maps to "LstmOnly" there.
        /// </summary>
        public static string DefaultOCREngineAlias = "LSTM";

        /// <summary>
        /// Always drops the OCRSettings table, so any saved OCR choice is lost, and leaves exactly
        /// one row holding the defaults.
        /// </summary>
        public static async Task InitializeOCRSettings()
        {
            // reset the OCRSettings database
            await DatabaseConnection.DropTableAsync<OCRSettings>();
            await DatabaseConnection.CreateTableAsync<OCRSettings>();

            // wait until drop and create table completed
            bool tableCreated = false;
            // The name in the query must match the table name sqlite-net maps OCRSettings to; if
            // the type were renamed or mapped to another table, this loop would never end. The 100
            // ms delay runs even on the pass that finds the table, so a successful first check
            // still waits 100 ms.
            while (!tableCreated)
            {
                string cmd = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = 'OCRSettings'";
                if (await DatabaseConnection.ExecuteScalarAsync<int>(cmd, new object[] { }) > 0) { tableCreated = true; }
                await Task.Delay(100);
            }

            // populate OCRSettings with default values
            OCRSettings ocrSettings = new OCRSettings
            {
                OCREntryEnabled = DefaultOCREntryEnabled,
                OCREngineAlias = DefaultOCREngineAlias
            };

            // Inserts a new object built on each call, so repeated calls never share an instance.
            await DatabaseConnection.InsertAsync(ocrSettings);
        }

        //############################################################################################################################
        // Define the default Parameters table data and methods
        //############################################################################################################################
        public static string DefaultExpenseGroupName = "Default Group";
        /// <summary>
        /// Each "...Attribute" string is the ItemAttribute key of a ParameterData row, and the
        /// matching value field is that row's default ItemValue.
        /// </summary>
        public static string CameraStagingFolderAttribute = "CameraStagingFolder";
        /// <summary>
        /// An empty staging folder makes ClearTempFiles skip deleting camera images.
        /// </summary>
        public static string CameraStagingFolderValue = string.Empty;
        public static string DefaultTaxRateAttribute = "TaxRate";
        public static string DefaultTaxRateValue = "10.0";
        /// <summary>
        /// Numeric bounds are kept as doubles, while the defaults they bound are strings; "10.0"
        /// lies inside 1–20 and the tolerance "19.0" inside 10–25.
        /// </summary>
        public static double MinTaxRateValue = 1;
        public static double MaxTaxRateValue = 20;
        public static string DefaultTaxToleranceRangeAttribute = "TaxToleranceRange";
        public static string DefaultTaxToleranceRangeValue = "19.0";
        public static double MinTaxToleranceRangeValue = 10;
        public static double MaxTaxToleranceRangeValue = 25;
        /// <summary>
        /// This value lies above MaxTaxToleranceRangeValue (25).
        /// </summary>
        public static double RelaxedTaxToleranceRangeValue = 80;
        public static string ReceiptCountryAttribute = "ReceiptCountry";
        /// <summary>
        /// "Empty" is a placeholder value, and ReceiptCountryList ends with an entry of this name.
        /// </summary>
        public static string ReceiptCountryValue = "Empty";
        /// <summary>
        /// This attribute and its value are not part of _parameterDataList, so the seeding methods
        /// never write them.
        /// </summary>
        public static string BridaVelInstalledAttribute = "BridaVelInstalled";
        public static string BridaVelInstalled = "Empty";
        public static string ExportReminderDateAttribute = "ExportReminderDate";
        public static string ExportReminderDate = string.Empty;
        public static int ExportReminderThreshold = 3;
        public static int FreeScanCredits = 10;

        // Define In-App Billing attributes
        public static string IAPProductIDAttribute = "IAPProductID";
        public static string IAPProductID = string.Empty;

        /// <summary>
        /// Six default rows, built once when the class is first used; their values are copied from
        /// the fields above at that moment, so later changes to those fields do not reach this
        /// list.
        /// </summary>
        public static List<ParameterData> _parameterDataList = new List<ParameterData>()
        {
            new ParameterData { ItemAttribute = CameraStagingFolderAttribute, ItemValue = CameraStagingFolderValue },
            new ParameterData { ItemAttribute = DefaultTaxRateAttribute, ItemValue = DefaultTaxRateValue },
            new ParameterData { ItemAttribute = DefaultTaxToleranceRangeAttribute, ItemValue = DefaultTaxToleranceRangeValue },
            new ParameterData { ItemAttribute = ReceiptCountryAttribute, ItemValue = ReceiptCountryValue },
            new ParameterData { ItemAttribute = ExportReminderDateAttribute, ItemValue = ExportReminderDate },
            new ParameterData { ItemAttribute = IAPProductIDAttribute, ItemValue = IAPProductID }
          };

        /// <summary>
        /// With recreateTables false the six defaults are inserted into the existing table without
        /// checking for rows that already carry the same ItemAttribute.
        /// </summary>
        public static async Task InitializeParameterData(bool recreateTables)
        {
            // reset the Parameters table if recreate Table with default _parameterDataList
            if (recreateTables)
            {
                await DatabaseConnection.DropTableAsync<ParameterData>();
                await DatabaseConnection.CreateTableAsync<ParameterData>();

                // wait until drop and create table completed
                bool tableCreated = false;
                // Same polling as in InitializeOCRSettings; the queried name must match the table
                // sqlite-net creates for ParameterData.
                while (!tableCreated)
                {
                    string cmd = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = 'ParameterData'";
                    if (await DatabaseConnection.ExecuteScalarAsync<int>(cmd, new object[] { }) > 0) { tableCreated = true; }
                    await Task.Delay(100);
                }
            }

            // populate the Table with default values
            foreach (ParameterData parameter in _parameterDataList)
            {
                // Inserts the same static ParameterData instances on every call, in list order.
                await DatabaseConnection.InsertAsync(parameter);
            }
        }

        //############################################################################################################################
        // Define the default Expense Group table data
        //############################################################################################################################
        private static List<ExpenseGroup> _defaultExpenseGroupList = new List<ExpenseGroup>()
        {
            new ExpenseGroup { ExpenseGroupName = DefaultExpenseGroupName, Notes = @"", ExpenseEntryCount = 0 }
          };

        /// <summary>
        /// Like InitializeParameterData, false skips the reset and only appends the default group,
        /// so repeated calls without a reset add it again.
        /// </summary>
        public static async Task CreateDefaultExpenseGroup(bool recreateTables)
        {
            // reset the Expense Group table if recreate Table with default _expenseGroupList
            if (recreateTables)
            {
                await DatabaseConnection.DropTableAsync<ExpenseGroup>();
                await DatabaseConnection.CreateTableAsync<ExpenseGroup>();

                // wait until drop and create table completed
                bool tableCreated = false;
                // Polls until sqlite_master lists ExpenseGroup, waiting 100 ms per pass.
                while (!tableCreated)
                {
                    string cmd = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = 'ExpenseGroup'";
                    if (await DatabaseConnection.ExecuteScalarAsync<int>(cmd, new object[] { }) > 0) { tableCreated = true; }
                    await Task.Delay(100);
                }
            }

            // create the default expense group
            foreach (ExpenseGroup expenseGroup in _defaultExpenseGroupList)
            {
                await DatabaseConnection.InsertAsync(expenseGroup);
            }
        }

        //############################################################################################################################
        // Define the default ExpenseCategory table data
        //############################################################################################################################
        public static string NoCategoryAttribute = "No Category";
        /// <summary>
        /// Seven fixed categories; NoCategoryAttribute is the last one.
        /// </summary>
        private static List<ExpenseCategory> _expenseCategoryList = new List<ExpenseCategory>()
        {
            new ExpenseCategory { ExpenseCategoryName = "Meals", Notes = @"" },
            new ExpenseCategory { ExpenseCategoryName = "Transportation", Notes = @"" },
            new ExpenseCategory { ExpenseCategoryName = "Parking", Notes = @"" },
            new ExpenseCategory { ExpenseCategoryName = "Newspaper", Notes = @"" },
            new ExpenseCategory { ExpenseCategoryName = "Stationeries", Notes = @"" },
            new ExpenseCategory { ExpenseCategoryName = "Entertainment", Notes = @"" },
            new ExpenseCategory { ExpenseCategoryName = NoCategoryAttribute, Notes = @"" }
          };

        /// <summary>
        /// Follows the same drop, poll and insert sequence as the other seeding methods, over
        /// _expenseCategoryList.
        /// </summary>
        public static async Task InitializeExpenseCategories(bool recreateTables)
        {
            // reset the Expense Category table if recreate Table with default _expenseCategoryList
            if (recreateTables)
            {
                await DatabaseConnection.DropTableAsync<ExpenseCategory>();
                await DatabaseConnection.CreateTableAsync<ExpenseCategory>();

                // wait until drop and create table completed
                bool tableCreated = false;
                // Polls until sqlite_master lists ExpenseCategory, waiting 100 ms per pass.
                while (!tableCreated)
                {
                    string cmd = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = 'ExpenseCategory'";
                    if (await DatabaseConnection.ExecuteScalarAsync<int>(cmd, new object[] { }) > 0) { tableCreated = true; }
                    await Task.Delay(100);
                }
            }

            // populate fixed expense category in the table with default values
            foreach (ExpenseCategory category in _expenseCategoryList)
            {
                await DatabaseConnection.InsertAsync(category);
            }
        }

        /// <summary>
        /// Works on three separate stores in order: export files on the device folder, staged
        /// camera images, then the authentication account cache.
        /// </summary>
        public static async Task ClearTempFiles()
        {
            // clear all temp files from database file access
            DeleteFolderFiles(DeviceFolderName, "ExpApp_*.zip");
            // Each pattern keeps the deletion to files whose names start with "ExpApp_" and end in
            // one of the four extensions.
            DeleteFolderFiles(DeviceFolderName, "ExpApp_*.csv");
            DeleteFolderFiles(DeviceFolderName, "ExpApp_*.pdf");
            DeleteFolderFiles(DeviceFolderName, "ExpApp_*.jpg");

            // clear all images captured by camera
            string infoSchemaCount = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = 'ParameterData'";
            // Checks that the ParameterData table exists before querying it, since a query against
            // a missing table raises an SQLite error.
            int tblCount = await DatabaseConnection.ExecuteScalarAsync<int>(infoSchemaCount, new object[] { });
            string imagePath = string.Empty;
            if (tblCount > 0)
            {
                // FirstAsync is used rather than FirstOrDefaultAsync, so once the table exists a
                // row with the CameraStagingFolder attribute is expected to be present.
                ParameterData pData = await DatabaseConnection.Table<ParameterData>().Where(i => i.ItemAttribute == CameraStagingFolderAttribute).FirstAsync();
                imagePath = pData.ItemValue;
            }
            // Skips the deletion when the table is missing or the stored folder is empty, which is
            // the seeded default.
            if (!string.IsNullOrEmpty(imagePath))
            {
                DeleteFolderFiles(imagePath, "*StagingExpAppImage*");
            }

            // clear active account caches
            var accounts = await AuthManager.AuthenticationClient.GetAccountsAsync();
            // Removes the first account, then reads the list again, so the loop ends only when
            // GetAccountsAsync returns no accounts.
            while (accounts.Any())
            {
                await AuthManager.AuthenticationClient.RemoveAsync(accounts.First());
                accounts = await AuthManager.AuthenticationClient.GetAccountsAsync();
            }
        }

        //############################################################################################################################
        // Initialize database and parameters table
        //############################################################################################################################
        public static async Task ResetDatabaseAndFiles()
        {
            // check images in ExpenseEntry tables
            string infoSchemaRow = "SELECT COUNT(*) FROM ExpenseEntry";
            // The ExpenseEntry table must already exist, because this count query errors on a
            // missing table.
            if (await DatabaseConnection.ExecuteScalarAsync<int>(infoSchemaRow, new object[] { }) > 0)
            {
                // delete all image files
                infoSchemaRow = "SELECT * FROM ExpenseEntry";
                List<ExpenseEntry> queryResult = await DatabaseConnection.QueryAsync<ExpenseEntry>(infoSchemaRow);
                string deletePath = string.Empty;
                // Takes the folder of the first entry that has an image and stops there. For
                // example, if that entry's ImageReference is a file inside an images folder, every
                // file in that folder is deleted. Images stored in other folders are left.
                foreach (ExpenseEntry entry in queryResult)
                {
                    if (!string.IsNullOrEmpty(entry.ImageReference))
                    {
                        deletePath = System.IO.Path.GetDirectoryName(entry.ImageReference);
                        break;
                    }
                }
                // Runs once, with pattern "*", so every file in the chosen folder goes, not only
                // those named by entries; if no entry has an image, deletePath is still empty
                // here.
                DeleteFolderFiles(deletePath, "*");
            }

            // drop all tables in the database
            await DatabaseConnection.DropTableAsync<ExpenseEntry>();
            await DatabaseConnection.DropTableAsync<ExpenseGroup>();
            await DatabaseConnection.DropTableAsync<ExpenseCategory>();
            // ParameterData is not dropped here, so stored parameters such as the staging folder
            // and tax settings survive the reset.
            await DatabaseConnection.DropTableAsync<OCRSettings>();

            // recreate all tables in the database
            await CreateTables();

            // clear account cache
            var accounts = await AuthManager.AuthenticationClient.GetAccountsAsync();
            // Same account-clearing loop as ClearTempFiles: remove the first account and re-read
            // until none remain.
            while (accounts.Any())
            {
                await AuthManager.AuthenticationClient.RemoveAsync(accounts.First());
                accounts = await AuthManager.AuthenticationClient.GetAccountsAsync();
            }
        }

        /// <summary>
        /// These strings are the CountryOfReceipt names in ReceiptCountryList; CountryGeneral
        /// labels receipts in English rather than a country.
        /// </summary>
        public static string CountryGeneral = "English Language Receipt";
        public static string CountryAustralia = "Australia";
        public static string CountryBrunei = "Brunei";
        public static string CountryCambodia = "Cambodia";
        public static string CountryCanada = "Canada";
        public static string CountryHongKong = "Hong Kong";
        public static string CountryIndonesia = "Indonesia";
        public static string CountryJapan = "Japan";
        public static string CountryLaos = "Laos";
        public static string CountryMacau = "Macau";
        public static string CountryMalaysia = "Malaysia";
        public static string CountryNewZealand = "New Zealand";
        public static string CountryPhilippines = "Philippines";
        public static string CountrySingapore = "Singapore";
        public static string CountrySouthKorea = "South Korea";
        public static string CountryTaiwan = "Taiwan";
        public static string CountryThailand = "Thailand";
        public static string CountryUnitedKingdom = "United Kingdom";
        public static string CountryVietnam = "Vietnam";
        // Define all the country specific settings here
        public static List<CountrySpecificSettings> ReceiptCountryList = new List<CountrySpecificSettings>()
        {
            new CountrySpecificSettings{CountryOfReceipt=CountryGeneral, TaxRate=DefaultTaxRateValue}, 
            new CountrySpecificSettings{CountryOfReceipt=CountryAustralia, TaxRate="10.0"}, 
            new CountrySpecificSettings{CountryOfReceipt=CountryBrunei, TaxRate="0.0"}, 
            new CountrySpecificSettings{CountryOfReceipt=CountryCambodia, TaxRate="10.0"},
            new CountrySpecificSettings{CountryOfReceipt=CountryCanada, TaxRate="5.0"},
            new CountrySpecificSettings{CountryOfReceipt=CountryHongKong, TaxRate="0.0"},
            new CountrySpecificSettings{CountryOfReceipt=CountryIndonesia, TaxRate="10.0"},
            new CountrySpecificSettings{CountryOfReceipt=CountryJapan, TaxRate="10.0"}, 
            new CountrySpecificSettings{CountryOfReceipt=CountryLaos, TaxRate="10.0"},  
            new CountrySpecificSettings{CountryOfReceipt=CountryMacau, TaxRate="0.0"},  
            new CountrySpecificSettings{CountryOfReceipt=CountryMalaysia, TaxRate="6.0"}, 
            new CountrySpecificSettings{CountryOfReceipt=CountryNewZealand, TaxRate="15.0"}, 
            new CountrySpecificSettings{CountryOfReceipt=CountryPhilippines, TaxRate="12.0"},   
            new CountrySpecificSettings{CountryOfReceipt=CountrySingapore, TaxRate="7.0"}, 
            new CountrySpecificSettings{CountryOfReceipt=CountrySouthKorea, TaxRate="10.0"},    
            new CountrySpecificSettings{CountryOfReceipt=CountryTaiwan, TaxRate="5.0"},  
            new CountrySpecificSettings{CountryOfReceipt=CountryThailand, TaxRate="7.0"},   
            new CountrySpecificSettings{CountryOfReceipt=CountryUnitedKingdom, TaxRate="20.0"}, 
            new CountrySpecificSettings{CountryOfReceipt=CountryVietnam, TaxRate="10.0"},
            new CountrySpecificSettings{CountryOfReceipt=ReceiptCountryValue, TaxRate=DefaultTaxRateValue}
          };

        /// <summary>
        /// Maps each OCR alias to an engine mode name; readonly only fixes the reference, the
        /// dictionary itself can still be changed. Lookups use the default case-sensitive comparer,
        /// so "lstm" would not match "LSTM".
        /// </summary>
        public static readonly Dictionary<string, string> OCREngineOption = new Dictionary<string, string>
        {
            { "Tesseract", "TesseractOnly" },
            { "LSTM", "LstmOnly" },
            { "Combined", "TesseractLstmCombined" }
        };
    }
}
