/*
 * Wraps one content view with pinch-to-zoom and a double tap that toggles between the normal view
 * and 3x. Both gestures set the anchor to the top-left corner, so scale and translation share one
 * frame. ZoomAround computes the translation that keeps the point under the gesture fixed, then
 * clamps it so the scaled content still spans the view.
 */
using System;
using Xamarin.Forms;

namespace ExpApp
{
    public class PinchToZoomContainer : ContentView
    {
        private const double MaximizedScale = 3;

        public PinchToZoomContainer()
        {
            PinchGestureRecognizer pinchGesture = new PinchGestureRecognizer();
            pinchGesture.PinchUpdated += OnPinchUpdated;
            GestureRecognizers.Add(pinchGesture);

            TapGestureRecognizer doubleTapGesture = new TapGestureRecognizer { NumberOfTapsRequired = 2 };
            doubleTapGesture.Tapped += OnDoubleTapped;
            GestureRecognizers.Add(doubleTapGesture);
        }

        private void OnPinchUpdated(object sender, PinchGestureUpdatedEventArgs e)
        {
            if (Content == null) return;

            switch (e.Status)
            {
                case GestureStatus.Started:
                    Content.AnchorX = 0;
                    Content.AnchorY = 0;
                    break;

                case GestureStatus.Running:
                    // e.Scale is the change since the last update, so it multiplies the current
                    // scale; the result never drops below 1.
                    double newScale = Math.Max(1, Content.Scale * e.Scale);
                    // ScaleOrigin is a fraction of the container size and is turned into pixels
                    // here.
                    ZoomAround(e.ScaleOrigin.X * Width, e.ScaleOrigin.Y * Height, newScale);
                    break;

                case GestureStatus.Completed:
                    // Settle back to the full view when zoomed all the way out
                    if (Content.Scale <= 1)
                    {
                        Content.TranslationX = 0;
                        Content.TranslationY = 0;
                    }
                    break;
            }
        }

        private void OnDoubleTapped(object sender, EventArgs e)
        {
            if (Content == null) return;

            Content.AnchorX = 0;
            Content.AnchorY = 0;

            if (Content.Scale > 1)
            {
                // Recenter
                Content.Scale = 1;
                Content.TranslationX = 0;
                Content.TranslationY = 0;
            }
            else
            {
                // Maximize around the centre
                ZoomAround(Width / 2, Height / 2, MaximizedScale);
            }
        }

        // Scale the content, keeping the content point under (originX, originY) where it is
        private void ZoomAround(double originX, double originY, double newScale)
        {
            double oldScale = Content.Scale;
            // Example: with origin 100, translation 0 and scale going from 1 to 2, the target is
            // -100. The point that was at 100 then sits at -100 + 2 × 100 = 100.
            double targetX = originX - (originX - Content.TranslationX) * newScale / oldScale;
            double targetY = originY - (originY - Content.TranslationY) * newScale / oldScale;

            Content.Scale = newScale;
            // Translation stays between -Width × (scale - 1) and 0. At width 300 and scale 3 that
            // range is -600 to 0, so the right edge lands at or beyond 300.
            Content.TranslationX = Math.Min(0, Math.Max(targetX, -Content.Width * (newScale - 1)));
            Content.TranslationY = Math.Min(0, Math.Max(targetY, -Content.Height * (newScale - 1)));
        }
    }
}
