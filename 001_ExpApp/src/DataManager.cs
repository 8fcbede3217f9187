/*
 * Holds the app's shared static state and its SQLite and file helpers. InitializeDataSystem is the
 * entry point: it opens the connection, creates and seeds the tables, starts the backend client,
 * makes the Temp and image folders under DeviceFolderName, deletes a leftover staging file and
 * prepares the HTTP client for the read service. Every query method then goes through the shared
 * DatabaseConnection, so that connection must be assigned before any of them is called. The search
 * methods only filter lists already held in memory. The remaining public fields carry flags and
 * names between callers and have no logic here.
 */
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Plugin.Media;
using System.IO;
using Plugin.InAppBilling;
using ExpApp.Persistence;
using Xamarin.Forms;

namespace ExpApp
{
    public static class DataManager
    {
        /// <summary>
        /// Assigned by CreateDatabase, and every query in this class reads it, so calling one
        /// before CreateDatabase completes dereferences null.
        /// </summary>
        public static SQLiteAsyncConnection DatabaseConnection;

        public static RegisteredUserManager UserManager;
        public static ScanCreditPriceManager ScanPriceManager;

        /// <summary>
        /// These are start-up values in memory only. CreateTables seeds the OCRSettings table from
        /// ExpAppDefaults, not from these fields.
        /// </summary>
        public static bool OCREntryEnabled = false;
        public static string OCREngineAlias = "LSTM";
        public static string OCREngine = "LstmOnly";

        public static string SelectedExpenseCategoryName = ExpAppDefaults.NoCategoryAttribute;
        /// <summary>
        /// Starts at -1, which lies outside any zero-based list index.
        /// </summary>
        public static int SelectedScanCreditPriceIndex = -1;

        public static bool ExpenseGroupNewRecord;
        public static string ExpenseGroupName;

        public static bool ExpenseEntryNewRecord;
        public static int ExpenseEntryID;

        public static bool ExpenseCategoryNewRecord;
        public static string ExpenseCategoryName;

        /// <summary>
        /// Base folder for the Temp and image subfolders. It must be set before
        /// InitializeDataSystem runs, because Path.Combine throws on a null path.
        /// </summary>
        public static string DeviceFolderName;

        public const string StagingFolderName = "StagingExpApp";
        public const string StagingFileName = "StagingExpAppImage";
        public const string ProcessedFilePrefix = "Pro_";

        public const string TempFolderName = "Temp";
        /// <summary>
        /// Prefix for files in the Temp folder. With a wildcard added, as in ExpApp_*, it fits the
        /// filePatterns argument of DeleteFolderFiles.
        /// </summary>
        public const string TempFilePrefix = "ExpApp_";

        /// <summary>
        /// When a file name is set here, InitializeDataSystem deletes that file from this folder at
        /// start-up.
        /// </summary>
        public static string ExtractedStagingFolderPath;
        public static string ExtractedStagingFileName;

        public const string ImageFolderName = "ExpApp";
        public const string ImageFilePrefix = "ExpAppImage_";

        public static bool LaunchFromSettings = false;
        public static bool PickListItemSelected = false;
        public static bool BackFromSignin = false;

        /// <summary>
        /// Sentinel that GetMaxID returns for an empty table, so callers must compare against it
        /// before treating the result as a real ID.
        /// </summary>
        public const int NoID = 999999;
        public const int FirstID = 0;

        public static string PickListAddCategoryMessage = "+ (Add Category)";

        public static bool LaunchGroupFromMenu = false;
        public static bool LaunchEntryFromMenu = false;
        public static bool LaunchChartFromMenu = false;
        public static bool LoginNotFromMenu = false;
        public static bool FirstEntry = false;

        public const string IAPProductIdPrefix = "expapp_scan_credit_";
        /// <summary>
        /// Created empty and shared process-wide. Nothing in this class adds to it or clears it.
        /// </summary>
        public static List<string> UpdatedImageReferenceList = new List<string>();

        /// <summary>
        /// CreateTableAsync makes each mapped table if it is absent, so the seeding counts below
        /// always find a table to query.
        /// </summary>
        public static async Task CreateTables()
        {
            await DatabaseConnection.CreateTableAsync<ExpenseEntry>();
            await DatabaseConnection.CreateTableAsync<ExpenseGroup>();
            await DatabaseConnection.CreateTableAsync<ExpenseCategory>();
            await DatabaseConnection.CreateTableAsync<OCRSettings>();
            await DatabaseConnection.CreateTableAsync<ParameterData>();

            // Each default set is inserted only when its table is empty, so repeated start-ups add
            // no duplicates, and a table holding even one row is left as it is.
            string sQLString = "SELECT COUNT(*) FROM OCRSettings";
            int ocrSettingTableResultCount = await DatabaseConnection.ExecuteScalarAsync<int>(sQLString);

            if(ocrSettingTableResultCount == 0)
            {
                OCRSettings ocrSetting = new OCRSettings
                {
                    OCREntryEnabled = ExpAppDefaults.DefaultOCREntryEnabled,
                    OCREngineAlias = ExpAppDefaults.DefaultOCREngineAlias
                };

                await DatabaseConnection.InsertAsync(ocrSetting);
            }

            sQLString = "SELECT COUNT(*) FROM ParameterData";
            int parameterDataTableResultCount = await DatabaseConnection.ExecuteScalarAsync<int>(sQLString);

            if (parameterDataTableResultCount == 0)
            {
                await ExpAppDefaults.InitializeParameterData(false);
            }

            sQLString = "SELECT COUNT(*) FROM ExpenseCategory";
            int categoryTableResultCount = await DatabaseConnection.ExecuteScalarAsync<int>(sQLString);

            if (categoryTableResultCount == 0)
            {
                await ExpAppDefaults.InitializeExpenseCategories(false);
            }

            sQLString = "SELECT COUNT(*) FROM ExpenseGroup";
            int expenseGroupTableResultCount = await DatabaseConnection.ExecuteScalarAsync<int>(sQLString);
            if (expenseGroupTableResultCount == 0)
            {
                await ExpAppDefaults.CreateDefaultExpenseGroup(false);
            }
        }

        public static async Task CreateDatabase()
        {
            // The connection comes from the platform's ISQLiteDb implementation through
            // DependencyService and is fetched on a worker thread. CreateTables must follow,
            // because it needs the connection.
            DatabaseConnection = await Task.Run(() => DependencyService.Get<ISQLiteDb>().GetConnection());
            await CreateTables();
        }

        /// <summary>
        /// Being async void, it returns to its caller at the first incomplete await, and the caller
        /// cannot wait for the remaining steps or observe their exceptions.
        /// </summary>
        public static async void InitializeDataSystem()
        {
            await DataManager.CreateDatabase();
            await BackendDataManager.InitializeClientAsync();

            string tempFolderPath = System.IO.Path.Combine(DataManager.DeviceFolderName, TempFolderName);
            if (!System.IO.Directory.Exists(tempFolderPath))
            {
                // The Exists check skips the call when the folder is already there.
                // CreateDirectory would also make any missing parent folders.
                await Task.Run(() => System.IO.Directory.CreateDirectory(tempFolderPath));
            }

            string imageFolderPath = System.IO.Path.Combine(DataManager.DeviceFolderName, ImageFolderName);
            if (!System.IO.Directory.Exists(imageFolderPath))
            {
                await Task.Run(() => System.IO.Directory.CreateDirectory(imageFolderPath));
            }

            // Remove any residual processed image file when app starts
            if (!string.IsNullOrEmpty(DataManager.ExtractedStagingFileName))
            {
                System.IO.File.Delete(System.IO.Path.Combine(DataManager.ExtractedStagingFolderPath,
                    DataManager.ExtractedStagingFileName));
            }

            // Initialize Computer Vision API Cognitive service client 
            CognitiveServicesHelper.ReadClient = null;

            // Any exception is caught and ignored. If only the header step fails, ReadClient is
            // left as a client without that header.
            try
            {
                CognitiveServicesHelper.ReadClient = new System.Net.Http.HttpClient();
                await Task.Run(() =>
                    CognitiveServicesHelper.ReadClient.DefaultRequestHeaders.Add(
                    "Ocp-Apim-Subscription-Key",
                    "YOUR_COMPUTER_VISION_KEY")
                );
            }
            catch { };
        }

        /// <summary>
        /// Counts matching rows before fetching them. When IsQueryAll is true, the group filter and
        /// its parameter are dropped, so expenseGroupName is ignored.
        /// </summary>
        public static async Task<List<ExpenseEntry>> QueryExpenseEntryByGroup(bool IsQueryAll,
            string expenseGroupName)
        {
            List<ExpenseEntry> expenseEntryList = null;

            string sQLStringTableCount =
                "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = 'ExpenseEntry'";
            string sQLStringExpenseEntryCount =
                "SELECT COUNT(*) FROM ExpenseEntry WHERE ExpenseGroupName = ?";
            string sQLStringExpenseGroupList =
                "SELECT * FROM ExpenseEntry WHERE ExpenseGroupName = ?";
            object[] queryArgs = new object[] { expenseGroupName };

            if (IsQueryAll)
            {
                sQLStringExpenseEntryCount = "SELECT COUNT(*) FROM ExpenseEntry";
                sQLStringExpenseGroupList = "SELECT * FROM ExpenseEntry";
                queryArgs = new object[0];
            }

            int expenseEntryTableCountResult = await DataManager.DatabaseConnection.ExecuteScalarAsync<int>(sQLStringTableCount);

            int expenseEntryCountResult = await DataManager.DatabaseConnection.ExecuteScalarAsync<int>(sQLStringExpenseEntryCount, queryArgs);

            // Both counts must be positive. Otherwise the row query is skipped and the method
            // returns null rather than an empty list, so callers need a null check.
            if (expenseEntryTableCountResult > 0 && expenseEntryCountResult > 0)
            {
                expenseEntryList = await DataManager.DatabaseConnection.QueryAsync<ExpenseEntry>(sQLStringExpenseGroupList, queryArgs);
            }

            return expenseEntryList;
        }

        /// <summary>
        /// Case-insensitive substring match on the category name. Null or blank search text, or a
        /// null list, returns the same list instance unfiltered.
        /// </summary>
        public static List<ExpenseCategory> SearchExpenseCategories(string SearchText,
            List<ExpenseCategory> expenseCategoryList)
        {
            if (String.IsNullOrWhiteSpace(SearchText) || expenseCategoryList == null) return expenseCategoryList;
            string searchTextLowerCase = SearchText.ToLower();
            return expenseCategoryList.Where(e => e.ExpenseCategoryName.ToLower().Contains(searchTextLowerCase)).ToList();
        }

        public static List<ExpenseGroup> SearchExpenseGroups(string SearchText,
            List<ExpenseGroup> expenseGroupList)
        {
            if (String.IsNullOrWhiteSpace(SearchText) || expenseGroupList == null) return expenseGroupList;
            string searchTextLowerCase = SearchText.ToLower();
            // The count and total are matched as their default ToString text, so searching for 12
            // also matches a group whose total is 112.5.
            return expenseGroupList.Where(e =>
            (
                e.ExpenseGroupName.ToLower().Contains(searchTextLowerCase)
                || e.ExpenseEntryCount.ToString().ToLower().Contains(searchTextLowerCase)
                || e.TotalAmount.ToString().ToLower().Contains(searchTextLowerCase)
            )).ToList();
        }

        public static List<ExpenseEntry> SearchExpenseEntries(string SearchText,
            List<ExpenseEntry> expenseEntryList)
        {
            if (SearchText == null || expenseEntryList == null) return expenseEntryList;
            if (String.IsNullOrWhiteSpace(SearchText) || String.IsNullOrEmpty(SearchText)) return expenseEntryList;
            string searchTextLowerCase = SearchText.ToLower();
            // The date is matched in its long MMMM dd, yyyy form under the current culture, so
            // typing a month name matches every entry in that month.
            return expenseEntryList.Where(e =>
            (
                e.ExpenseGroupName.ToLower().Contains(searchTextLowerCase)
                || e.ExpenseDate.ToString("MMMM dd, yyyy").ToLower().Contains(searchTextLowerCase)
                || e.Merchant.ToLower().Contains(searchTextLowerCase)
                || e.Category.ToLower().Contains(searchTextLowerCase)
                || e.Amount.ToString().ToLower().Contains(searchTextLowerCase)
                || e.GstVat.ToString().ToLower().Contains(searchTextLowerCase)
            )).ToList();
        }

        /// <summary>
        /// Returns the largest ID in the named table, or NoID when the table has no rows.
        /// ExpenseCategory keys on ExpenseCategoryID, and every other table is read through an ID
        /// column.
        /// </summary>
        public static async Task<int> GetMaxID(string iDTable)
        {
            string idCol;

            if (iDTable == "ExpenseCategory")
            {
                idCol = "ExpenseCategoryID";
            }
            else
            {
                idCol = "ID";
            }

            // The column is aliased to ID so both shapes map onto ExpenseID.ID. iDTable is joined
            // into the SQL text as it is, so it must be an exact table name.
            string sQLString = "SELECT " + idCol + " AS ID FROM " + iDTable;

            List<ExpenseID> idList = await DataManager.DatabaseConnection.QueryAsync<ExpenseID>(sQLString);

            if (idList.Count == 0) return NoID;

            // Linear scan for the largest value. For IDs 3, 7 and 5 the result is 7.
            int maxID = Int32.MinValue;

            foreach (var currentID in idList)
            {
                if (currentID.ID > maxID)
                {
                    maxID = currentID.ID;
                }
            }

            return maxID;
        }

        /// <summary>
        /// Returns null when the file is missing. Otherwise it returns a buffer sized to the file's
        /// length, filled by one Read call on a worker thread.
        /// </summary>
        public static async Task<byte[]> ReadFile(string folderPath, string fileName)
        {
            string filePath = System.IO.Path.Combine(folderPath, fileName);

            if (!System.IO.File.Exists(filePath)) return null;

            byte[] streamBuffer;
            long length;

            using (Stream source = System.IO.File.OpenRead(filePath))
            {
                length = source.Length;
                streamBuffer = new byte[length];

                await Task.Run(() => source.Read(streamBuffer, 0, (int)length));
                return streamBuffer;
            }
        }

        /// <summary>
        /// Replaces any file at the path with exactly fileContents. Deleting before creating means
        /// no old bytes remain.
        /// </summary>
        public static async Task WriteFile(string folderPath, string fileName, byte[] fileContents)
        {
            string filePath = System.IO.Path.Combine(folderPath, fileName);
            if(System.IO.File.Exists(filePath)) System.IO.File.Delete(filePath);

            using (Stream source = System.IO.File.Create(filePath))
            {
                await Task.Run(() => source.Write(fileContents, 0, fileContents.Length));
            }
        }

        /// <summary>
        /// filePatterns is a Directory.GetFiles search pattern such as Pro_*. Only the top folder
        /// is searched, and a missing folder makes the call do nothing.
        /// </summary>
        public static void DeleteFolderFiles(string folderPath, string filePatterns)
        {
            if (!System.IO.Directory.Exists(folderPath)) return;

            foreach (string currentFilePath in System.IO.Directory.GetFiles(folderPath, filePatterns))
            {
                System.IO.File.Delete(currentFilePath);
            }
        }

        /// <summary>
        /// Recomputes the entry count and amount total from ExpenseEntry and stores them on the
        /// ExpenseGroup row with that name. For entries of 10.5 and 4.5 it writes 2 and 15.
        /// </summary>
        public static async Task UpdateExpenseEntryCount(string expenseGroupName)
        {
            string sQLString = "SELECT count(*) FROM ExpenseEntry WHERE ExpenseGroupName = ?";

            int expenseEntryCount = await DataManager.DatabaseConnection.ExecuteScalarAsync<int>(sQLString, expenseGroupName);

            if (expenseEntryCount > 0)
            {
                sQLString = "UPDATE ExpenseGroup SET ExpenseEntryCount  = ? " +
                "WHERE ExpenseGroupName  = ? ";

                await DataManager.DatabaseConnection.ExecuteAsync(sQLString, expenseEntryCount, expenseGroupName);

                sQLString = "SELECT SUM(Amount) FROM ExpenseEntry WHERE ExpenseGroupName = ?";

                double sumAmount = await DataManager.DatabaseConnection.ExecuteScalarAsync<double>(sQLString, expenseGroupName);

                sQLString = "UPDATE ExpenseGroup SET TotalAmount  = ? " +
                    "WHERE ExpenseGroupName  = ? ";

                await DataManager.DatabaseConnection.ExecuteAsync(sQLString, sumAmount, expenseGroupName);
            }
            else
            {
                // With no entries, both fields are set to 0 directly, because SUM over no rows
                // yields NULL rather than 0.
                sQLString = "UPDATE ExpenseGroup SET ExpenseEntryCount  = ?, TotalAmount  = ? " +
                "WHERE ExpenseGroupName  = ? ";

                await DataManager.DatabaseConnection.ExecuteAsync(sQLString, 0, 0, expenseGroupName);
            }
        }
        public static bool DisplayExportMessage;

        /// <summary>
        /// Keys are short export option codes, and values describe which outputs each option
        /// produces.
        /// </summary>
        public static readonly Dictionary<string, string> OutputFileType = new Dictionary<string, string>
        {
            {"CSV", "Entries(csv) only"},
            {"CSVPDF", "Entries(csv) & receipts(pdf)"},
            {"CSVZIP", "Entries(csv) & receipts(zip)"}
        };
    }
}
