/*
 * Launcher activity shown first with the splash theme; each time it resumes it starts MainActivity
 * from a background task, and with NoHistory it leaves the back stack once it is no longer
 * visible.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using AndroidX.AppCompat.App;
using System.Threading.Tasks;
using Android.OS;
using Android.Util;

namespace ExpApp.Droid
{
    [Activity(Label = "BridaVel", Icon = "@drawable/BridaVel", Theme = "@style/BridaVel.Splash", MainLauncher = true, NoHistory = true)]
    public class SplashActivity : AppCompatActivity
    {
		static readonly string TAG = "X:" + typeof(SplashActivity).Name;
		public override void OnCreate(Bundle savedInstanceState, PersistableBundle persistentState)
		{
			base.OnCreate(savedInstanceState, persistentState);
			Log.Debug(TAG, "SplashActivity.OnCreate");
		}

		protected override void OnResume()
        {
            base.OnResume();        
            // Runs on the thread pool, so OnResume returns at once; every resume launches
            // MainActivity again.
            Task startupWork = new Task(() => StartupBridaVel());
            startupWork.Start();
        }

        /// <summary>
        /// Empty, so the back button does nothing while the splash is shown.
        /// </summary>
        public override void OnBackPressed() {}

        private void StartupBridaVel()
        {
			Log.Debug(TAG, "Lauching BridaVel...");
            Context context = this;
            context.StartActivity(new Intent(Android.App.Application.Context, typeof(MainActivity)));
        }
    }
}
