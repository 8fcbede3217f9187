// Stand-in for Plugin.CurrentActivity, Plugin.Permissions, FFImageLoading (cache invalidation, renderer init) and Xamarin.Auth's Android presenter init.
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;

namespace Plugin.CurrentActivity
{
    public interface ICurrentActivity
    {
        Activity Activity { get; set; }
        Context AppContext { get; }
        void Init(Application application);
        void Init(Activity activity, Bundle bundle);
    }

    public static class CrossCurrentActivity
    {
        public static ICurrentActivity Current { get; } = new CurrentActivityImplementation();
    }

    class CurrentActivityImplementation : ICurrentActivity
    {
        Application _application;

        public Activity Activity { get; set; }

        public Context AppContext => _application ?? Application.Context;

        public void Init(Application application)
        {
            _application = application;
        }

        public void Init(Activity activity, Bundle bundle)
        {
            Activity = activity;
        }
    }
}

namespace Plugin.Permissions
{
    public class PermissionsImplementation
    {
        public static PermissionsImplementation Current { get; } = new PermissionsImplementation();

        // Permission requests are answered by Xamarin.Essentials here, so no request waits for this result.
        public void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults)
        {
        }
    }
}

namespace FFImageLoading.Cache
{
    public enum CacheType
    {
        Memory,
        Disk,
        All
    }
}

namespace FFImageLoading.Forms
{
    public static class CachedImage
    {
        // No CachedImage is ever rendered headless, so there is no cached image to drop.
        public static Task InvalidateCache(string key, FFImageLoading.Cache.CacheType cacheType, bool removeSimilar = false)
        {
            AndroidDevice.Log?.Invoke("FFImageLoading", "InvalidateCache " + cacheType + " " + key);
            return Task.CompletedTask;
        }
    }
}

namespace FFImageLoading.Forms.Platform
{
    public static class CachedImageRenderer
    {
        public static void Init(bool? enableFastRenderer)
        {
        }
    }
}

namespace Xamarin.Auth
{
    static class XamarinAuthNamespace
    {
    }
}

namespace Xamarin.Auth.Presenters.XamarinAndroid
{
    public static class AuthenticationConfiguration
    {
        // The app signs in with MSAL; Xamarin.Auth's presenter is set up but never shown.
        public static void Init(Activity activity, Bundle bundle)
        {
        }
    }
}
