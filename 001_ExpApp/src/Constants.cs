/*
 * Holds shared string constants: the app name, a service URL and the Android package name.
 */
namespace ExpApp
{
    public static class Constants
    {
        public const string BridaVelAppName = "BridaVel";
        public const string ApplicationURL = @"https://expense-service.example";

        public const string AndroidPackageName = @"com.bridavel.expapp";
    }
}
