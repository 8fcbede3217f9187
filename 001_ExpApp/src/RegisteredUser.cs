/*
 * Defines a user record that is serialized to JSON under fixed property names, and a manager that
 * reads, saves and deletes these records in a remote mobile service table. One shared manager
 * instance, created when the type is first used, holds one MobileServiceClient and the table
 * handle that every method uses. A lookup returns the first row whose UserID matches, null when no
 * row matches, or a placeholder whose UserID is AuthManager.DataOpsErrorString when the query
 * throws. A save inserts or updates depending on a flag, and a save or delete reports failure as
 * false rather than throwing.
 */
using System;
using Newtonsoft.Json;
using Microsoft.WindowsAzure.MobileServices;
using System.Threading.Tasks;

namespace ExpApp
{
    public class RegisteredUser
    {
        private string id;
        /// <summary>
        /// The lowercase "id" key is the row key that the table uses for UpdateAsync and
        /// DeleteAsync; SaveRegisteredUserAsync clears it before an insert.
        /// </summary>
        [JsonProperty (PropertyName = "id")]
        public string Id
        {
            get { return id; }
            set { id = value; }
        }

        private string userID;
        [JsonProperty (PropertyName = "UserID")]
        public string UserID
        {
            get { return userID; }
            set { userID = value; }
        }

        private string userEmail;
        [JsonProperty (PropertyName = "UserEmail")]
        public string UserEmail
        {
            get { return userEmail; }
            set { userEmail = value; }
        }

        private string identityProvider;
        [JsonProperty (PropertyName = "IdentityProvider")]
        public string IdentityProvider
        {
            get { return identityProvider; }
            set { identityProvider = value; }
        }

        /// <summary>
        /// On insert, SaveRegisteredUserAsync sets this to ExpAppDefaults.FreeScanCredits when the
        /// claim marks a new user; otherwise the caller's value is stored.
        /// </summary>
        private int totalScanCredits;
        [JsonProperty (PropertyName = "TotalScanCredits")]
        public int TotalScanCredits
        {
            get { return totalScanCredits; }
            set { totalScanCredits = value; }
        }

        private int usedScanCredits;
        [JsonProperty (PropertyName = "UsedScanCredits")]
        public int UsedScanCredits
        {
            get { return usedScanCredits; }
            set { usedScanCredits = value; }
        }

        private DateTime subscriptionStartDate;
        [JsonProperty (PropertyName = "SubscriptionStartDate")]
        public DateTime SubscriptionStartDate
        {
            get { return subscriptionStartDate; }
            set { subscriptionStartDate = value; }
        }

        /// <summary>
        /// The client library sends this value with updates, and the service rejects an update
        /// whose version is stale; SaveRegisteredUserAsync turns that rejection into false.
        /// </summary>
        [Version]
        public string Version { get; set; }
    }

    public class RegisteredUserManager
    {
        /// <summary>
        /// Created once, so all callers of DefaultManager share this client and table.
        /// </summary>
        private static RegisteredUserManager defaultInstance = new RegisteredUserManager();
        private MobileServiceClient client;
        private IMobileServiceTable<RegisteredUser> registeredUserTable;

        const string offlineDbPath = "localstore.db";

        /// <summary>
        /// Private, so DefaultManager is the only way to reach an instance.
        /// </summary>
        private RegisteredUserManager()
        {
            client = new MobileServiceClient("https://mobile-backend.example");
            // GetTable gives an online table rather than a sync table, so IsOfflineEnabled is
            // false for the manager as it is built here.
            this.registeredUserTable = client.GetTable<RegisteredUser>();
        }

        public static RegisteredUserManager DefaultManager
        {
            get { return defaultInstance; }
            private set { defaultInstance = value; }
        }

        public MobileServiceClient CurrentClient
        {
            get { return client; }
        }

        public bool IsOfflineEnabled
        {
            get { return registeredUserTable is Microsoft.WindowsAzure.MobileServices.Sync.IMobileServiceSyncTable<RegisteredUser>; }
        }

        // Get existing registered user from the database
        public async Task<RegisteredUser> GetRegisteredUserAsync(string userID)
        {
            // Stays null when the query succeeds but no row matches.
            RegisteredUser selectedregisteredUser = null;

            try
            {
                // The lambda becomes a server-side filter, and all matching rows are fetched into
                // a list.
                var Items = await registeredUserTable.Where(registeredUserRows => registeredUserRows.UserID == userID).ToListAsync();
                // Only the first row is kept. If several rows share a UserID, the one returned
                // depends on the order the service sends them.
                foreach (RegisteredUser aRegisteredUser in Items)
                {
                    selectedregisteredUser = aRegisteredUser;
                    break;
                }
            }
            catch (MobileServiceInvalidOperationException msioe)
            {
                System.Diagnostics.Debug.WriteLine(@"Error getting registered user based on userId: {0}", msioe.Message);
                // A non-null result with this sentinel UserID marks a failure, which callers can
                // tell apart from a null "not found".
                selectedregisteredUser = new RegisteredUser() { UserID = AuthManager.DataOpsErrorString };
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine(@"Error getting registered user based on userId: {0}", e.Message);
                selectedregisteredUser = new RegisteredUser() { UserID = AuthManager.DataOpsErrorString };
            }

            return selectedregisteredUser;
        }

        // Save new or update existing registered user database
        public async Task<bool> SaveRegisteredUserAsync(RegisteredUser registeredUser, bool newRecord, AuthManager.ClaimRecord claimRecord)
        {
            bool success = true;

            try
            {
                if (newRecord)
                {
                    // If newRecord is true and claimRecord is null, this throws inside the try and
                    // the method returns false.
                    if (claimRecord.NewUser) registeredUser.TotalScanCredits = ExpAppDefaults.FreeScanCredits;
                    // Clearing Id lets the service assign a fresh key, so an Id left over from an
                    // earlier record is not sent with the insert.
                    registeredUser.Id = null;

                    await registeredUserTable.InsertAsync(registeredUser);
                }
                else
                {
                    // update an existing record
                    await registeredUserTable.UpdateAsync(registeredUser);
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine(@"Error saving registered user record: {0}", e.Message);
                // The exception is only logged, and the caller just sees false.
                success = false;
            }

            return success;
        }

        public async Task<bool> DeleteRegisteredUserAsync(RegisteredUser registeredUser)
        {
            bool success = true;

            try
            {
                // delete a record
                await registeredUserTable.DeleteAsync(registeredUser);
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine(@"Error deleting registered user record: {0}", e.Message);
                // Any failure from the delete, including a missing record, ends up here as false.
                success = false;
            }

            return success;
        }
    }
}
