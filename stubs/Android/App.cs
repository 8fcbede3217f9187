// Stand-in for Mono.Android's Android.App (Activity, Application, attributes, Result, Notification): headless, driven by the device.
using System;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace Android.App
{
    public static class AndroidDevice
    {
        public static string DataFolder = Environment.GetEnvironmentVariable("DEVICE_DATA") ?? "device-data";
        public static Action<Activity> ActivityStarted;
        public static Action<Intent> StartActivity;
        public static Action<string> Toast;
        public static Action<string, string> Log;
        public static Action<string, Bundle> AnalyticsEvent;
        /// <summary>
        /// These display values are fixed here; on Android, DisplayMetrics come from the real
        /// screen.
        /// </summary>
        public static DisplayMetrics Metrics = new DisplayMetrics { WidthPixels = 1080, HeightPixels = 2160, Density = 2.75f };
        public static Context ApplicationContext;
    }

    public class Activity : Context
    {
        public Window Window { get; } = new Window();

        public void PerformCreate(Bundle savedInstanceState)
        {
            OnCreate(savedInstanceState);
            AndroidDevice.ActivityStarted?.Invoke(this);
        }

        public void PerformResume()
        {
            OnStart();
            OnResume();
        }

        public void PerformPause()
        {
            OnPause();
        }

        /// <summary>
        /// Empty here. Android's Activity.OnCreate does setup work, and an override that skips base
        /// throws SuperNotCalledException.
        /// </summary>
        protected virtual void OnCreate(Bundle savedInstanceState) { }

        public virtual void OnCreate(Bundle savedInstanceState, PersistableBundle persistentState)
        {
            OnCreate(savedInstanceState);
        }

        protected virtual void OnStart() { }

        protected virtual void OnResume() { }

        protected virtual void OnPause() { }

        /// <summary>
        /// Does nothing here, whereas Android's default finishes the activity.
        /// </summary>
        public virtual void OnBackPressed() { }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults) { }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
    }

    public class Application : Context
    {
        public Application()
        {
            // Constructing any Application replaces the shared context here; on Android the system
            // creates the Application for the process.
            AndroidDevice.ApplicationContext = this;
        }

        protected Application(IntPtr javaReference, JniHandleOwnership transfer) : this() { }

        public static Context Context => AndroidDevice.ApplicationContext;

        public virtual void OnCreate() { }
    }

    public enum Result
    {
        Canceled = 0,
        Ok = -1,
        FirstUser = 1
    }

    public class Notification
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataHost { get; set; }
        public string DataScheme { get; set; }
    }
}
