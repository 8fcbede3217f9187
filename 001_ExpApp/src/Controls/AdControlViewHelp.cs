/*
 * Empty Xamarin.Forms View subclass that adds no properties, drawing or behavior.
 */
using Xamarin.Forms;

namespace ExpApp.Controls
{
    public class AdControlViewHelp : View
    {
        public AdControlViewHelp()
        {
        }
    }
}
