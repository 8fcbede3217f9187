/*
 * Android entry points for the app. MainApplication initializes CrossCurrentActivity at process
 * start. MainActivity records the storage path and screen size, initializes platform, Forms,
 * authentication and Mobile Ads, then loads App, and it forwards permission and activity results
 * to their plugins. MSALActivity catches the browser redirect after sign-in.
 */
using System;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Graphics;
using Xamarin.Forms.Platform.Android;
using Microsoft.WindowsAzure.MobileServices;
using Microsoft.Identity.Client;
using Android.Gms.Ads;
using Plugin.Permissions;
using Plugin.CurrentActivity;
using FFImageLoading.Forms.Platform;
using Xamarin.Essentials;
using Xamarin.Auth;
using Xamarin.Auth.Presenters.XamarinAndroid;

namespace ExpApp.Droid
{
    [Activity(Label = "BridaVel", Icon = "@drawable/BridaVel", Theme = "@style/MainTheme", ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class MainActivity : FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            DataManager.DeviceFolderName = Android.App.Application.Context.GetExternalFilesDir("").Path;
            // Dividing pixels by density gives density-independent units. A height of 2160 px at
            // density 3.0 gives 720, which the ad helper maps to a 50-unit banner. This has to
            // happen before LoadApplication so the renderers read real values.
            App.ScreenHeight = (int)(this.Resources.DisplayMetrics.HeightPixels / this.Resources.DisplayMetrics.Density);
            App.ScreenWidth = (int)(this.Resources.DisplayMetrics.WidthPixels / this.Resources.DisplayMetrics.Density);
            TabLayoutResource = Resource.Layout.tabs;
            ToolbarResource = Resource.Layout.toolbar;
           
            CurrentPlatform.Init();
            CrossCurrentActivity.Current.Activity = this;
            CrossCurrentActivity.Current.Init(this, bundle);
            Platform.Init(this, bundle);

            // Forms must be initialized before LoadApplication creates any pages or renderers.
            global::Xamarin.Forms.Forms.Init(this, bundle);

            AuthenticationConfiguration.Init(this, bundle);

            Window.SetStatusBarColor(Android.Graphics.Color.ParseColor("#0047ab"));
            // Mobile Ads is initialized before the App loads, so before any ad renderer builds an
            // AdView.
            MobileAds.Initialize(ApplicationContext);
            
            LoadApplication(new App());
            AuthManager.UIParent = this;
            CachedImageRenderer.Init(true);
        }
        

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            // Passes the result to Plugin.Permissions so its pending permission requests can
            // complete. The base implementation is not called.
            PermissionsImplementation.Current.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // Hands the result to MSAL so an interactive sign-in that left the app can finish.
            AuthenticationContinuationHelper.SetAuthenticationContinuationEventArgs(requestCode, resultCode, data);
        }
    }

    [Application]
    public class MainApplication : Android.App.Application
    {
        /// <summary>
        /// Constructor that Xamarin.Android needs in order to wrap the Java-side Application
        /// instance.
        /// </summary>
        public MainApplication(IntPtr handle, JniHandleOwnership transer) : base(handle, transer){}

        public override void OnCreate()
        {
            base.OnCreate();
            CrossCurrentActivity.Current.Init(this);
        }
    }

    /// <summary>
    /// Matches browsable VIEW intents with host "auth" and the configured scheme, so the browser's
    /// redirect comes back into the app for MSAL.
    /// </summary>
    [Activity]
    [IntentFilter(new[] { Intent.ActionView },
            Categories = new[] { Intent.CategoryBrowsable, Intent.CategoryDefault },
            DataHost = "auth",
            DataScheme = "msalYOUR_CLIENT_ID")]
    public class MSALActivity : BrowserTabActivity {}
}
