/*
 * Help page that shows the app version and, when its buttons are tapped, opens a user guide, a
 * video channel, the website or an email to support. The link handlers go through OpenBrowser,
 * which turns a launch failure into an alert. The email handler shows its own alerts when email is
 * unsupported or composing fails.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ExpApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BridaVelHelp : ContentPage
    {
        public BridaVelHelp()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            // Set each time the page appears, using the version string VersionTracking reports for
            // the installed build.
            this.ExExpenzVersion.Text = "BridaVel Version " + VersionTracking.CurrentVersion;
        }

        public async System.Threading.Tasks.Task OpenBrowser(Uri uri)
        {
            try
            {
                // SystemPreferred lets the platform show the page in an in-app browser where it
                // can, instead of switching to the external browser.
                await Browser.OpenAsync(uri, BrowserLaunchMode.SystemPreferred);
            }
            catch
            {
                await DisplayAlert("Help", MessageHelper.ViewUsageGuideError, "OK");
            }
        }

        async void LaunchUserGuide_Clicked(object sender, EventArgs e)
        {
            await OpenBrowser(new Uri("https://www.product-site.example/user-guide"));
        }

        async void LaunchTutorial_Clicked(object sender, EventArgs e)
        {
            await OpenBrowser(new Uri("https://www.youtube.com/channel/CHANNEL_ID"));
        }

        async void LaunchEmail_Clicked(object sender, EventArgs e)
        {
            EmailMessage message = new EmailMessage
            {
                Subject = "BridaVel Enquiry",
                Body = string.Empty,
                To = { "support@product-site.example" }
            };
            // FeatureNotSupportedException is caught first, so a device without email gets its own
            // message before the general catch handles other failures.
            try
            {
                await Email.ComposeAsync(message);
            }
            catch (FeatureNotSupportedException)
            {
                // Email is not supported on this device
                await DisplayAlert("Help", MessageHelper.NoEmailError, "OK");
            }
            catch
            {
                // Some other exception occurred
                await DisplayAlert("Help", MessageHelper.LaunchEmailError, "OK");
            }
        }

        async void LaunchWebsite_Clicked(object sender, EventArgs e)
        {
            await OpenBrowser(new Uri("https://www.product-site.example"));
        }
    }
}
