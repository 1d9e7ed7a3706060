// Stand-in for the MR.Gestures elements and event arguments the app's views use (MR.Gestures is not
// served by NuGet). The real library recognises touches on the device and raises these events; this
// one has no touch recognition, so each event is raised through its Raise method, the call the
// platform side would make. It makes, accepts and checks no licence key.
using System;
using Xamarin.Forms;

namespace MR.Gestures
{
    public class TapEventArgs : EventArgs
    {
        /// <param name="touches">Where each finger touched, relative to the view.</param>
        /// <param name="viewPosition">The view's position and size.</param>
        public TapEventArgs(Point[] touches, Rectangle viewPosition)
        {
            Touches = touches;
            ViewPosition = viewPosition;
        }

        public Point[] Touches { get; }
        public Rectangle ViewPosition { get; }
        public int NumberOfTouches => Touches.Length;
    }

    public class LongPressEventArgs : EventArgs
    {
    }

    public class DownUpEventArgs : EventArgs
    {
    }

    public class Button : Xamarin.Forms.Button
    {
        public event EventHandler<TapEventArgs> Tapped;
        public event EventHandler<LongPressEventArgs> LongPressed;

        public void RaiseTapped(TapEventArgs e)
        {
            Tapped?.Invoke(this, e);
        }

        public void RaiseLongPressed(LongPressEventArgs e)
        {
            LongPressed?.Invoke(this, e);
        }
    }

    public class Image : Xamarin.Forms.Image
    {
        public event EventHandler<TapEventArgs> Tapped;
        public event EventHandler<DownUpEventArgs> Down;
        public event EventHandler<DownUpEventArgs> Up;

        public void RaiseTapped(TapEventArgs e)
        {
            Tapped?.Invoke(this, e);
        }

        public void RaiseDown(DownUpEventArgs e)
        {
            Down?.Invoke(this, e);
        }

        public void RaiseUp(DownUpEventArgs e)
        {
            Up?.Invoke(this, e);
        }
    }
}

namespace MR.Gestures.Android
{
    public static class Settings
    {
        /// <summary>
        /// Held as it is given; nothing here reads or checks it.
        /// </summary>
        public static string LicenseKey { get; set; }
    }
}
