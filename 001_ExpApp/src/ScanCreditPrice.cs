/*
 * Defines a price tier that pairs a batch of scan credits with its price, and a manager that lists
 * and saves these tiers in a remote mobile service table through one shared client. Listing
 * returns all rows unfiltered. When listing fails, the result is a one-element list whose amount
 * and price both equal AuthManager.DataOpsErrorInt, so callers check for that value rather than
 * for null or an empty list. Saving inserts or updates depending on a flag and returns false
 * instead of throwing.
 */
using System;
using Newtonsoft.Json;
using Microsoft.WindowsAzure.MobileServices;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ExpApp
{
    public class ScanCreditPrice
    {
        private string id;
        [JsonProperty(PropertyName = "id")]
        public string Id
        {
            get { return id; }
            set { id = value; }
        }

        private int scanCreditBatchAmount;
        [JsonProperty(PropertyName = "ScanCreditBatchAmount")]
        public int ScanCreditBatchAmount
        {
            get { return scanCreditBatchAmount; }
            set { scanCreditBatchAmount = value; }
        }

        /// <summary>
        /// Stored as float, so the integer error sentinel is converted implicitly when the failure
        /// placeholder is built.
        /// </summary>
        private float pricePerBatch;
        [JsonProperty(PropertyName = "PricePerBatch")]
        public float PricePerBatch
        {
            get { return pricePerBatch; }
            set { pricePerBatch = value; }
        }

        /// <summary>
        /// The service uses this version to reject updates made against a stale copy;
        /// SaveScanCreditPriceAsync reports that as false.
        /// </summary>
        [Version]
        public string Version { get; set; }
    }

    public class ScanCreditPriceManager
    {
        /// <summary>
        /// This singleton is separate from RegisteredUserManager and holds its own
        /// MobileServiceClient.
        /// </summary>
        private static ScanCreditPriceManager defaultInstance = new ScanCreditPriceManager();
        private MobileServiceClient client;
        private IMobileServiceTable<ScanCreditPrice> scanCreditPriceTable;

        const string offlineDbPath = "localstore.db";

        private ScanCreditPriceManager()
        {
            client = new MobileServiceClient("https://mobile-backend.example");
            this.scanCreditPriceTable = client.GetTable<ScanCreditPrice>();
        }

        public static ScanCreditPriceManager DefaultManager
        {
            get { return defaultInstance; }
            private set { defaultInstance = value; }
        }

        public MobileServiceClient CurrentClientScanCreditPrice
        {
            get { return client; }
        }

        public bool IsOfflineEnabled
        {
            // This is false here because the constructor uses GetTable, not a sync table.
            get { return scanCreditPriceTable is Microsoft.WindowsAzure.MobileServices.Sync.IMobileServiceSyncTable<ScanCreditPrice>; }
        }

        // Get scan credit prices from the database
        public async Task<List<ScanCreditPrice>> GetScanCreditPricesAsync()
        {
            List<ScanCreditPrice> scanCreditPrices = null;

            try
            {
                // No filter or ordering is applied, so tiers come back in the order the service
                // sends them.
                scanCreditPrices = await scanCreditPriceTable.ToListAsync();
            }
            catch (MobileServiceInvalidOperationException msioe)
            {
                System.Diagnostics.Debug.WriteLine(@"Error getting scan credit prices: {0}", msioe.Message);
                // The sentinel goes in both fields, so a check on either field detects the
                // failure.
                scanCreditPrices = new List<ScanCreditPrice>() { new ScanCreditPrice() { ScanCreditBatchAmount = AuthManager.DataOpsErrorInt, PricePerBatch = AuthManager.DataOpsErrorInt} };
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine(@"Error getting scan credit prices: {0}", e.Message);
                scanCreditPrices = new List<ScanCreditPrice>() { new ScanCreditPrice() { ScanCreditBatchAmount = AuthManager.DataOpsErrorInt, PricePerBatch = AuthManager.DataOpsErrorInt } };
            }

            return scanCreditPrices;
        }

        // Save new or update existing scan credit price in the database
        public async Task<bool> SaveScanCreditPriceAsync(ScanCreditPrice scanCreditPrice, bool newRecord)
        {
            bool success = true;

            try
            {
                if (newRecord)
                {
                    // This clears any key carried over from an existing record, so the service
                    // assigns a new one and does not collide on the insert.
                    scanCreditPrice.Id = null;

                    await scanCreditPriceTable.InsertAsync(scanCreditPrice);
                }
                else
                {
                    // update an existing record
                    await scanCreditPriceTable.UpdateAsync(scanCreditPrice);
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine(@"Error saving scan credit price record: {0}", e.Message);
                // The exception is only logged, and the caller just sees false.
                success = false;
            }

            return success;
        }
    }
}
