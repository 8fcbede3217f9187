// Stand-in for Mono.Android's Android.Util (Log, TypedValue, DisplayMetrics), Android.Views and Android.Widget: headless, shown by the device.
using System;
using Android.App;
using Android.Content;

namespace Android.Util
{
    public static class Log
    {
        public static void Debug(string tag, string msg)
        {
            AndroidDevice.Log?.Invoke(tag, msg);
        }
    }

    public enum ComplexUnitType
    {
        Px = 0,
        Dip = 1
    }

    public static class TypedValue
    {
        public static float ApplyDimension(ComplexUnitType unit, float value, DisplayMetrics metrics)
        {
            return unit == ComplexUnitType.Dip ? value * metrics.Density : value;
        }
    }

    public class DisplayMetrics
    {
        public int WidthPixels { get; set; }
        public int HeightPixels { get; set; }
        public float Density { get; set; }
    }
}

namespace Android.Views
{
    public class View
    {
        public View(Context context)
        {
        }

        public ViewGroup.LayoutParams LayoutParameters { get; set; }
    }

    public class ViewGroup : View
    {
        public ViewGroup(Context context) : base(context)
        {
        }

        public class LayoutParams
        {
            public const int WrapContent = -2;

            public LayoutParams(int width, int height)
            {
                Width = width;
                Height = height;
            }

            public int Width { get; }
            public int Height { get; }
        }
    }

    [Flags]
    public enum GravityFlags
    {
        CenterVertical = 0x10,
        CenterHorizontal = 0x1
    }

    public class Window
    {
        /// <summary>
        /// Does nothing in this stub; on Android it sets the status bar color.
        /// </summary>
        public void SetStatusBarColor(Android.Graphics.Color color)
        {
        }
    }
}

namespace Android.Widget
{
    public enum ToastLength
    {
        Short = 0,
        Long = 1
    }

    public class Toast
    {
        string _text;

        public static Toast MakeText(Context context, string text, ToastLength duration)
        {
            // The context and duration are ignored here, so Show hands only the text to the device
            // and a long toast looks the same as a short one.
            return new Toast { _text = text };
        }

        public void SetGravity(Android.Views.GravityFlags gravity, int xOffset, int yOffset)
        {
        }

        public void Show()
        {
            AndroidDevice.Toast?.Invoke(_text);
        }
    }

    public class LinearLayout : Android.Views.ViewGroup
    {
        public LinearLayout(Context context) : base(context)
        {
        }

        public new class LayoutParams : Android.Views.ViewGroup.LayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height)
            {
            }
        }
    }
}
