/*
 * Checks the help page: its version label and analytics event, what the device reports when each
 * link or the email action is used, and the alerts shown when the device has no email or browser.
 * It also checks analytics parameters from a receipt import, the ad banner on several pages, the
 * rule for banner height, and the toast and native-size services the platform registers.
 */
using System;
using ExpApp.Droid;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace ExpApp.Tests
{
    public class HelpAndServicesTests : PhoneTest
    {
        [Fact]
        public void HelpShowsTheVersionAndOpensTheLinks()
        {
            string help = Do("tap HelpWhite32.webp");
            Assert.Contains("label: BridaVel Version 1.0.0", help);
            Assert.Contains("analytics: LaunchHelp", help);
            Assert.Contains("browser: https://www.product-site.example/user-guide", Do("tap LaunchUserGuide"));
            Assert.Contains("browser: https://www.youtube.com/channel/", Do("tap LaunchTutorial"));
            Assert.Contains("browser: https://www.product-site.example/", Do("tap LaunchWebsite"));
            Assert.Contains("email: to support@product-site.example, subject \"BridaVel Enquiry\"", Do("tap LaunchEmail"));
        }

        [Fact]
        public void HelpWithoutEmailOrBrowserSaysSo()
        {
            Do("tap HelpWhite32.webp");
            // With both device actions set to null, the help page has to fall back to its error
            // alerts.
            EssentialsDevice.ComposeEmail = null;
            EssentialsDevice.OpenBrowser = null;
            Assert.Contains("alert \"Help\": " + MessageHelper.NoEmailError, Do("tap LaunchEmail"));
            Do("OK");
            Assert.Contains("alert \"Help\": " + MessageHelper.ViewUsageGuideError, Do("tap LaunchUserGuide"));
        }

        [Fact]
        public void AnalyticsEventsCarryTheirParameters()
        {
            // Two image files are given in one picker answer, separated by a semicolon, and the
            // import event reports both.
            string screen = Do("tap Receipts", "OK", "tap Import", "tap Import Receipt Images",
                DataFile("photo2.jpg") + ";" + DataFile("photo3.bmp"));
            Assert.Contains("analytics: GroupImportCompleted {NoOfImagesImported=2}", screen);
        }

        [Fact]
        public void EveryPageWithABannerGetsItsRenderer()
        {
            Assert.Contains("[banner height 90]", Phone.Screen);
            foreach (string page in new[] { "Receipt Groups", "Charts" })
            {
                Do("tap " + page);
                // Some pages open with one or more alerts, so they are dismissed until the page no
                // longer waits on the user.
                while (Phone.WaitingOnUser)
                {
                    Do("OK");
                }
                Assert.Contains("[banner height 90]", Phone.Screen);
                Do("back");
            }
        }

        /// <summary>
        /// The cases place the boundary between 720 and 721: 720 still gives 50, and 721 gives 90.
        /// </summary>
        [Theory]
        [InlineData(400, 32)]
        [InlineData(720, 50)]
        [InlineData(721, 90)]
        public void BannerHeightFollowsTheScreenHeight(int screenHeight, int bannerHeight)
        {
            // The static screen height is saved and put back so later tests see the phone's own
            // value.
            int saved = App.ScreenHeight;
            App.ScreenHeight = screenHeight;
            Assert.Equal(bannerHeight, new AdViewRendererHelper().GetAdBannerHeight());
            App.ScreenHeight = saved;
        }

        [Fact]
        public void ToastsAndNativeSizesUseThePhone()
        {
            DependencyService.Get<IToastAlert>().DisplayToastAlert("Saved", true);
            // Running an empty line returns the current screen, which now shows the toast.
            Assert.Contains("toast: Saved", Do(""));
            // Compared to three decimal places, because the value is a float.
            Assert.Equal(27.5f, DependencyService.Get<IPlatformSpecUtils>().GetNativeSize(10), 3);
        }
    }
}
