/*
 * Interface for showing a toast message with short or long duration.
 */
using Xamarin.Forms;

namespace ExpApp
{
    public interface IToastAlert
    {
        void DisplayToastAlert(string message, bool isLongDuration);
    }
}
