/*
 * Attaches a Google Mobile Ads banner to each of ten Xamarin.Forms ad placeholder views, using
 * custom renderers that the ExportRenderer attributes register. Each renderer, the first time
 * OnElementChanged runs with no native control, builds one AdView through AdViewRendererHelper. It
 * then sets the Forms element's HeightRequest from the helper's height tiers and hands the AdView
 * to SetNativeControl. The helper reads App.ScreenWidth and App.ScreenHeight.
 * MainActivity.OnCreate fills these in density-independent units before LoadApplication, so they
 * are set before any renderer runs. The ten renderer classes differ only in their element type and
 * their ad unit id.
 */
using Android.Content;
using Android.App;
using Android.Gms.Ads;
using Android.OS;
using Android.Views;
using Android.Widget;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms;
using ExpApp.Controls;
using ExpApp.Droid;
using Plugin.CurrentActivity;

[assembly: ExportRenderer(typeof(AdControlViewCharts), typeof(AdViewRendererCharts))]
[assembly: ExportRenderer(typeof(AdControlViewGroupImport), typeof(AdViewRendererGroupImport))]
[assembly: ExportRenderer(typeof(AdControlViewExpenseEntries), typeof(AdViewRendererExpenseEntry))]
[assembly: ExportRenderer(typeof(AdControlViewSettings), typeof(AdViewRendererSettings))]
[assembly: ExportRenderer(typeof(AdControlViewHelp), typeof(AdViewRendererHelp))]
[assembly: ExportRenderer(typeof(AdControlViewCategories), typeof(AdViewRendererCategories))]
[assembly: ExportRenderer(typeof(AdControlViewExpenseDetails), typeof(AdViewRendererExpenseDetails))]
[assembly: ExportRenderer(typeof(AdControlViewUserAccount), typeof(AdViewRendererUserAccount))]
[assembly: ExportRenderer(typeof(AdControlViewReceiptGroups), typeof(AdViewRendererReceiptGroups))]
[assembly: ExportRenderer(typeof(AdControlViewHome), typeof(AdViewRendererHome))]
namespace ExpApp.Droid
{
    /// <summary>
    /// Renderer for the charts placeholder. The lazy creation, the single attach and the skip on
    /// failure described here apply the same way to every renderer below.
    /// </summary>
    public class AdViewRendererCharts : ViewRenderer<AdControlViewCharts, AdView>
    {
        /// <summary>
        /// Caches the one native banner owned by this renderer instance. It stays null until
        /// creation succeeds, and is set back to null when creation throws.
        /// </summary>
        AdView adView;
        /// <summary>
        /// Passed unchanged to the helper as the AdView's AdUnitId. Each renderer class carries its
        /// own value.
        /// </summary>
        string adUnitId = "YOUR_CHARTS_AD_UNIT_ID";
        /// <summary>
        /// The Forms Android renderer pipeline supplies the Context. The constructor does no work
        /// of its own.
        /// </summary>
        public AdViewRendererCharts(Context context) : base(context)
        {

        }

        /// <summary>
        /// Returns the cached banner if there is one, or builds it. Any exception from the helper
        /// is swallowed and reported to the caller as a null return.
        /// </summary>
        AdView CreateView()
        {
            // Reusing the cached view keeps repeated calls from building and loading a second ad.
            if (adView != null)
            {
                return adView;
            }
            try
            {
                adView = new AdViewRendererHelper().CreateAdview(adUnitId);
            }
            catch
            {
                adView = null;
            }
            return adView;
        }

        /// <summary>
        /// Runs when a Forms element is attached to or replaced on this renderer. The work happens
        /// only while no native control exists yet.
        /// </summary>
        protected override void OnElementChanged(ElementChangedEventArgs<AdControlViewCharts> e)
        {
            base.OnElementChanged(e);

            // Once SetNativeControl has run, Control is non-null, so later element changes leave
            // the existing banner in place.
            if (Control == null)
            {
                // If creation failed, the renderer keeps no native control and the element's
                // height request is left untouched.
                if (CreateView() == null) return;
                // The height comes from the screen-height tiers in the helper, not from the
                // banner's own AdSize. A 683-unit-tall screen gives 50.
                e.NewElement.HeightRequest = new AdViewRendererHelper().GetAdBannerHeight();
                // Attaches the cached field, which is the same object CreateView just returned.
                SetNativeControl(adView);
            }
        }
    }

    /// <summary>
    /// Group-import placeholder renderer, with its own ad unit id.
    /// </summary>
    public class AdViewRendererGroupImport : ViewRenderer<AdControlViewGroupImport, AdView>
    {
        AdView adView;
        /// <summary>
        /// The group-import ad unit id handed to the helper.
        /// </summary>
        string adUnitId = "YOUR_GROUP_IMPORT_AD_UNIT_ID";
        public AdViewRendererGroupImport(Context context) : base(context)
        {
        }

        AdView CreateView()
        {
            if (adView != null)
            {
                return adView;
            }
            try
            {
                adView = new AdViewRendererHelper().CreateAdview(adUnitId);
            }
            catch
            {
                adView = null;
            }
            return adView;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<AdControlViewGroupImport> e)
        {
            base.OnElementChanged(e);

            if (Control == null)
            {
                if (CreateView() == null) return;
                e.NewElement.HeightRequest = new AdViewRendererHelper().GetAdBannerHeight();
                SetNativeControl(adView);
            }
        }
    }

    /// <summary>
    /// Holds no state. The renderers create a fresh instance for every call.
    /// </summary>
    public class AdViewRendererHelper 
    {
        public AdView CreateAdview(string adUnitId)
        {
            // Builds the view on the application context rather than on the current activity.
            var context = Android.App.Application.Context;
            // The banner width is 85% of App.ScreenWidth, and the int cast truncates it. A width
            // of 411 gives 349.35, which becomes 349. The ads SDK then chooses the anchored
            // adaptive banner height for that width in the current orientation.
            AdSize adSize =  AdSize.GetCurrentOrientationAnchoredAdaptiveBannerAdSize(context, (int)(App.ScreenWidth * 0.85));
            AdView adView = new AdView(context);
            adView.AdSize = adSize;
            adView.AdUnitId = adUnitId;
            // Wraps content in both directions so the banner keeps its own measured size.
            LinearLayout.LayoutParams layoutParams = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent,
                ViewGroup.LayoutParams.WrapContent);

            adView.LayoutParameters = layoutParams;

            AdRequest requestbuilder = new AdRequest.Builder().Build();
            // LoadAd starts the request, and the view is returned before any ad has arrived.
            adView.LoadAd(requestbuilder);

            return adView;
        }

        /// <summary>
        /// Height tiers follow App.ScreenHeight in density-independent units. Up to 400 gives 32,
        /// 401 to 720 gives 50, and anything above 720 gives 90, so a screen height of 800 gives
        /// 90.
        /// </summary>
        public int GetAdBannerHeight()
        {
            if (App.ScreenHeight <= 400)
            {
                return 32;
            }
            else if (App.ScreenHeight > 400 && App.ScreenHeight <= 720)
            {
                return 50;
            }
            else 
            {
                return 90; 
            }
        }
    }

    /// <summary>
    /// Expense-entries placeholder renderer, following the same pattern as the charts renderer.
    /// </summary>
    public class AdViewRendererExpenseEntry : ViewRenderer<AdControlViewExpenseEntries, AdView>
    {
        AdView adView;
        string adUnitId = "YOUR_EXPENSE_ENTRY_AD_UNIT_ID";
        public AdViewRendererExpenseEntry(Context context) : base(context)
        {
        }

        AdView CreateView()
        {
            if (adView != null)
            {
                return adView;
            }
            try
            {
                // A failure here leaves adView null, and OnElementChanged then returns without
                // attaching anything.
                adView = new AdViewRendererHelper().CreateAdview(adUnitId);
            }
            catch
            {
                adView = null;
            }
            return adView;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<AdControlViewExpenseEntries> e)
        {
            base.OnElementChanged(e);

            if (Control == null)
            {
                if (CreateView() == null) return;
                e.NewElement.HeightRequest = new AdViewRendererHelper().GetAdBannerHeight();
                SetNativeControl(adView);
            }
        }
    }

    /// <summary>
    /// Settings placeholder renderer, following the same pattern.
    /// </summary>
    public class AdViewRendererSettings : ViewRenderer<AdControlViewSettings, AdView>
    {
        AdView adView;
        string adUnitId = "YOUR_SETTINGS_AD_UNIT_ID";
        public AdViewRendererSettings(Context context) : base(context)
        {
        }

        AdView CreateView()
        {
            if (adView != null)
            {
                return adView;
            }
            try
            {
                adView = new AdViewRendererHelper().CreateAdview(adUnitId);
            }
            catch
            {
                adView = null;
            }
            return adView;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<AdControlViewSettings> e)
        {
            base.OnElementChanged(e);

            if (Control == null)
            {
                if (CreateView() == null) return;
                // Every renderer asks a new helper instance for the same tiered height.
                e.NewElement.HeightRequest = new AdViewRendererHelper().GetAdBannerHeight();
                SetNativeControl(adView);
            }
        }
    }

    /// <summary>
    /// Help placeholder renderer, following the same pattern.
    /// </summary>
    public class AdViewRendererHelp : ViewRenderer<AdControlViewHelp, AdView>
    {
        AdView adView;
        string adUnitId = "YOUR_HELP_AD_UNIT_ID";
        public AdViewRendererHelp(Context context) : base(context)
        {
        }

        AdView CreateView()
        {
            if (adView != null)
            {
                return adView;
            }
            try
            {
                adView = new AdViewRendererHelper().CreateAdview(adUnitId);
            }
            catch
            {
                adView = null;
            }
            return adView;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<AdControlViewHelp> e)
        {
            base.OnElementChanged(e);

            if (Control == null)
            {
                if (CreateView() == null) return;
                e.NewElement.HeightRequest = new AdViewRendererHelper().GetAdBannerHeight();
                SetNativeControl(adView);
            }
        }
    }

    /// <summary>
    /// Categories placeholder renderer, following the same pattern.
    /// </summary>
    public class AdViewRendererCategories : ViewRenderer<AdControlViewCategories, AdView>
    {
        AdView adView;
        string adUnitId = "YOUR_CATEGORIES_AD_UNIT_ID";
        public AdViewRendererCategories(Context context) : base(context)
        {
        }

        AdView CreateView()
        {
            if (adView != null)
            {
                return adView;
            }
            try
            {
                adView = new AdViewRendererHelper().CreateAdview(adUnitId);
            }
            catch
            {
                adView = null;
            }
            return adView;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<AdControlViewCategories> e)
        {
            base.OnElementChanged(e);

            if (Control == null)
            {
                if (CreateView() == null) return;
                e.NewElement.HeightRequest = new AdViewRendererHelper().GetAdBannerHeight();
                SetNativeControl(adView);
            }
        }
    }

    /// <summary>
    /// Expense-details placeholder renderer, following the same pattern.
    /// </summary>
    public class AdViewRendererExpenseDetails : ViewRenderer<AdControlViewExpenseDetails, AdView>
    {
        AdView adView;
        string adUnitId = "YOUR_EXPENSE_DETAILS_AD_UNIT_ID";
        public AdViewRendererExpenseDetails(Context context) : base(context)
        {
        }

        AdView CreateView()
        {
            if (adView != null)
            {
                return adView;
            }
            try
            {
                adView = new AdViewRendererHelper().CreateAdview(adUnitId);
            }
            catch
            {
                adView = null;
            }
            return adView;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<AdControlViewExpenseDetails> e)
        {
            base.OnElementChanged(e);

            if (Control == null)
            {
                if (CreateView() == null) return;
                e.NewElement.HeightRequest = new AdViewRendererHelper().GetAdBannerHeight();
                SetNativeControl(adView);
            }
        }
    }

    /// <summary>
    /// User-account placeholder renderer, following the same pattern.
    /// </summary>
    public class AdViewRendererUserAccount : ViewRenderer<AdControlViewUserAccount, AdView>
    {
        AdView adView;
        string adUnitId = "YOUR_USER_ACCOUNT_AD_UNIT_ID";
        public AdViewRendererUserAccount(Context context) : base(context)
        {
        }

        AdView CreateView()
        {
            if (adView != null)
            {
                return adView;
            }
            try
            {
                adView = new AdViewRendererHelper().CreateAdview(adUnitId);
            }
            catch
            {
                adView = null;
            }
            return adView;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<AdControlViewUserAccount> e)
        {
            base.OnElementChanged(e);

            if (Control == null)
            {
                if (CreateView() == null) return;
                e.NewElement.HeightRequest = new AdViewRendererHelper().GetAdBannerHeight();
                SetNativeControl(adView);
            }
        }
    }

    /// <summary>
    /// Receipt-groups placeholder renderer, following the same pattern.
    /// </summary>
    public class AdViewRendererReceiptGroups : ViewRenderer<AdControlViewReceiptGroups, AdView>
    {
        AdView adView;
        string adUnitId = "YOUR_RECEIPT_GROUPS_AD_UNIT_ID";
        public AdViewRendererReceiptGroups(Context context) : base(context)
        {
        }

        AdView CreateView()
        {
            if (adView != null)
            {
                return adView;
            }
            try
            {
                adView = new AdViewRendererHelper().CreateAdview(adUnitId);
            }
            catch
            {
                adView = null;
            }
            return adView;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<AdControlViewReceiptGroups> e)
        {
            base.OnElementChanged(e);

            if (Control == null)
            {
                if (CreateView() == null) return;
                e.NewElement.HeightRequest = new AdViewRendererHelper().GetAdBannerHeight();
                SetNativeControl(adView);
            }
        }
    }

    /// <summary>
    /// Home placeholder renderer, following the same pattern.
    /// </summary>
    public class AdViewRendererHome : ViewRenderer<AdControlViewHome, AdView>
    {
        AdView adView;
        string adUnitId = "YOUR_HOME_AD_UNIT_ID";
        public AdViewRendererHome(Context context) : base(context)
        {
        }

        AdView CreateView()
        {
            if (adView != null)
            {
                return adView;
            }
            try
            {
                adView = new AdViewRendererHelper().CreateAdview(adUnitId);
            }
            catch
            {
                adView = null;
            }
            return adView;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<AdControlViewHome> e)
        {
            base.OnElementChanged(e);

            if (Control == null)
            {
                // The banner is only attached and sized when the creation attempt returned a view.
                if (CreateView() == null) return;
                e.NewElement.HeightRequest = new AdViewRendererHelper().GetAdBannerHeight();
                SetNativeControl(adView);
            }
        }
    }
}
