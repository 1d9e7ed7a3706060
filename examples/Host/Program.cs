// Does the Android host's part and no more: launches the app's main-launcher activity on the Android
// stand-in (stubs/Android) and keeps its main thread running until the program is stopped.
using System.Threading;
using Android.App;
using MercuryApp.Droid;

namespace Host
{
    public static class Program
    {
        public static void Main()
        {
            AndroidHost.Launch<MainActivity>();
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
