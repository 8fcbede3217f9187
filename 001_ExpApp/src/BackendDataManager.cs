using System.Threading.Tasks;

namespace ExpApp
{
    public static class BackendDataManager
    {
        // Make the backend table managers (Azure Mobile clients) ready for the pages
        public static Task InitializeClientAsync()
        {
            DataManager.UserManager = RegisteredUserManager.DefaultManager;
            DataManager.ScanPriceManager = ScanCreditPriceManager.DefaultManager;
            return Task.CompletedTask;
        }
    }
}
