// Stand-in for AndroidX (AppCompatActivity, FileProvider), Google Mobile Ads (no ads are fetched), Firebase Analytics (events go to the device) and MSAL's Android-only types.
using Android.App;
using Android.Content;
using Android.OS;

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : Activity
    {
    }
}

namespace AndroidX.Core.Content
{
    public static class FileProvider
    {
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file)
        {
            // Any file is accepted here; the real FileProvider throws IllegalArgumentException for
            // a file outside its configured paths.
            return new Android.Net.Uri(authority, file.Path);
        }
    }
}

namespace Android.Gms.Ads
{
    public class AdSize
    {
        public AdSize(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }
        public int Height { get; }

        public static AdSize GetCurrentOrientationAnchoredAdaptiveBannerAdSize(Context context, int width)
        {
            var metrics = context.Resources.DisplayMetrics;
            int screenHeight = (int)(metrics.HeightPixels / metrics.Density);
            int height = System.Math.Max(50, System.Math.Min(90, (int)System.Math.Round(screenHeight * 0.15)));
            return new AdSize(width, height);
        }
    }

    public class AdRequest
    {
        public class Builder
        {
            public AdRequest Build()
            {
                return new AdRequest();
            }
        }
    }

    public class AdView : Android.Views.View
    {
        public AdView(Context context) : base(context)
        {
        }

        public AdSize AdSize { get; set; }
        public string AdUnitId { get; set; }

        /// <summary>
        /// Fetches and shows nothing in this stub, where the SDK loads an ad into the view.
        /// </summary>
        public void LoadAd(AdRequest request)
        {
        }
    }

    public static class MobileAds
    {
        public static void Initialize(Context context)
        {
        }
    }
}

namespace Firebase.Analytics
{
    public class FirebaseAnalytics
    {
        public static FirebaseAnalytics GetInstance(Context context)
        {
            return new FirebaseAnalytics();
        }

        public void LogEvent(string name, Bundle parameters)
        {
            AndroidDevice.AnalyticsEvent?.Invoke(name, parameters);
        }
    }
}

namespace Microsoft.Identity.Client
{
    public static class AuthenticationContinuationHelper
    {
        // On Linux MSAL completes interactive sign-in through its loopback listener, not an activity result.
        public static void SetAuthenticationContinuationEventArgs(int requestCode, Result resultCode, Intent data)
        {
        }
    }

    public class BrowserTabActivity : Activity
    {
    }
}
