// Stands in for the Mitaro3Toolkit library: ZoomContainer, written from the app's calls.
using System;
using Xamarin.Forms;

namespace Mitaro3Toolkit
{
    /// <summary>
    /// Pinch zooms its content (1x to 4x); a pan moves the zoomed content within its bounds.
    /// </summary>
    public class ZoomContainer : ContentView
    {
        private const double MAX_SCALE = 4;

        private double _startX;
        private double _startY;

        public ZoomContainer()
        {
            PinchGestureRecognizer pinchGestureRecognizer = new PinchGestureRecognizer();
            pinchGestureRecognizer.PinchUpdated += OnPinchUpdated;
            GestureRecognizers.Add(pinchGestureRecognizer);

            PanGestureRecognizer panGestureRecognizer = new PanGestureRecognizer();
            panGestureRecognizer.PanUpdated += OnPanUpdated;
            GestureRecognizers.Add(panGestureRecognizer);
        }

        private void OnPinchUpdated(object sender, PinchGestureUpdatedEventArgs e)
        {
            if (Content == null)
            {
                return;
            }
            if (e.Status == GestureStatus.Started)
            {
                Content.AnchorX = e.ScaleOrigin.X;
                Content.AnchorY = e.ScaleOrigin.Y;
            }
            else if (e.Status == GestureStatus.Running)
            {
                Content.Scale = Math.Max(1, Math.Min(MAX_SCALE, Content.Scale * e.Scale));
            }
            if (Content.Scale <= 1)
            {
                Content.TranslationX = 0;
                Content.TranslationY = 0;
            }
        }

        private void OnPanUpdated(object sender, PanUpdatedEventArgs e)
        {
            if (Content == null || Content.Scale <= 1)
            {
                return;
            }
            if (e.StatusType == GestureStatus.Started)
            {
                _startX = Content.TranslationX;
                _startY = Content.TranslationY;
            }
            else if (e.StatusType == GestureStatus.Running)
            {
                double maxX = Content.Width * (Content.Scale - 1) / 2;
                double maxY = Content.Height * (Content.Scale - 1) / 2;
                Content.TranslationX = Math.Max(-maxX, Math.Min(maxX, _startX + e.TotalX));
                Content.TranslationY = Math.Max(-maxY, Math.Min(maxY, _startY + e.TotalY));
            }
        }
    }
}
