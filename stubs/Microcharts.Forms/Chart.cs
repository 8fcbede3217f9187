// Stand-in for Microcharts (Chart, PieChart, ChartEntry): holds the entries; nothing is drawn, the device prints them.
using System.Collections.Generic;
using SkiaSharp;

namespace Microcharts
{
    public abstract class Chart
    {
        public IEnumerable<ChartEntry> Entries { get; set; } = new List<ChartEntry>();
    }

    public class PieChart : Chart
    {
    }

    public class ChartEntry
    {
        public ChartEntry(float value)
        {
            Value = value;
        }

        public float Value { get; }
        public string Label { get; set; }
        public string ValueLabel { get; set; }
        public SKColor Color { get; set; } = SKColors.Black;
    }
}
