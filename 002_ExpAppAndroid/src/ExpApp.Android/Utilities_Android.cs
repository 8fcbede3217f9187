/*
 * Converts a size in density-independent pixels to physical pixels for the current display,
 * exposed to shared code as IPlatformSpecUtils.
 */
using Android.Content;
using Android.App;
using Android.Util;
using static Android.App.Notification;
using Android.Media;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using Android.OS;

[assembly: Xamarin.Forms.Dependency(typeof(ExpApp.Droid.Utilities_Android))]
namespace ExpApp.Droid
{
    public class Utilities_Android : IPlatformSpecUtils
    {
        public float GetNativeSize(float size)
        {
            var metrics = Android.App.Application.Context.Resources.DisplayMetrics;
			// Scales by display density: for example, size 10 on a display with density 2.0
			// returns 20.
			return TypedValue.ApplyDimension(ComplexUnitType.Dip, size ,metrics);
        }
    }
}
