/*
 * Shows an Android toast centred on screen, short or long, exposed to shared code as IToastAlert
 * through Xamarin.Forms DependencyService. The application context is captured once when the
 * instance is built and reused for every toast.
 */
using Android.Content;
using Android.Views;
using Android.Widget;

[assembly: Xamarin.Forms.Dependency(typeof(ExpApp.Droid.ToastAlert_Android))]
namespace ExpApp.Droid
{
    public class ToastAlert_Android : IToastAlert
    {
		/// <summary>
		/// Application context, not an activity, so the toast does not depend on any particular
		/// screen.
		/// </summary>
		private readonly Context _context;

		public ToastAlert_Android()
		{
			_context = Android.App.Application.Context;
		}

		public void DisplayToastAlert(string message, bool isLongDuration)
        {
            Toast toast;
            // A false flag falls through to the short duration.
            if (isLongDuration)
            {
                toast = Toast.MakeText(_context, message, ToastLength.Long);
            }
            else
            {
                toast = Toast.MakeText(_context, message, ToastLength.Short);
            }
			// position toast at center of screen
			toast.SetGravity(GravityFlags.CenterVertical | GravityFlags.CenterHorizontal, 0, 0);
            toast.Show();
        }
    }
}
