/*
 * Starts the Xamarin.Forms app with the main menu inside a navigation stack once DataManager's
 * setup has run, and offers a check that the device currently reports internet access.
 */
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ExpApp
{
    public class App : Application
    {
        public static int ScreenHeight;
        public static int ScreenWidth;

        public App()
        {
            // Open the database before the main menu needs it
            DataManager.InitializeDataSystem();

            MainPage = new NavigationPage(new ExpAppMainMenu());
        }

        public static class NetworkConnection
        {
            public static bool CheckInternet()
            {
                // Only full internet access counts, so constrained, local-only or unknown access
                // gives false.
                return Connectivity.NetworkAccess == NetworkAccess.Internet;
            }
        }
    }
}
