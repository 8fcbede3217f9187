// Stand-in for Microcharts.Forms (ChartView): a headless view holding its Chart for the device to print.
using Xamarin.Forms;

namespace Microcharts.Forms
{
    public class ChartView : View
    {
        public Chart Chart { get; set; }
    }
}
