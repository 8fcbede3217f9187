/*
 * Android implementation of IFirebaseAnalyticsHelper, registered with the Forms DependencyService.
 * Both shorter SendEvent overloads forward to the dictionary overload, which logs the event to
 * Firebase Analytics.
 */
using System;
using System.Collections.Generic;
using Firebase.Analytics;
using Plugin.CurrentActivity;

[assembly: Xamarin.Forms.Dependency(typeof(ExpApp.Droid.FirebaseAnalyticsHelper))]
namespace ExpApp.Droid
{
    public class FirebaseAnalyticsHelper : IFirebaseAnalyticsHelper
    {
        public void SendEvent(string eventId)
        {
            SendEvent(eventId, null);
        }

        public void SendEvent(string eventId, string paramName, string value)
        {
            SendEvent(eventId, new Dictionary<string, string> { { paramName, value } });
        }

        public void SendEvent(string eventId, IDictionary<string, string> parameters)
        {
            // Requires CrossCurrentActivity to have been initialized, which
            // MainApplication.OnCreate does.
            var analytics = FirebaseAnalytics.GetInstance(CrossCurrentActivity.Current.AppContext);
            if (parameters == null)
                analytics.LogEvent(eventId, null);
            else
            {
                var bundle = new Android.OS.Bundle();
                // Each entry is stored as a string value. An empty dictionary produces an empty
                // bundle rather than a null one.
                foreach (var param in parameters)
                    bundle.PutString(param.Key, param.Value);
                analytics.LogEvent(eventId, bundle);
            }
        }
    }
}
