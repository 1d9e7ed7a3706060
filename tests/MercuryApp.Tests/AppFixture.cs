using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using Android.App;
using MercuryApp.Droid;
using MraDeviceStandIn;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;

namespace MercuryApp.Tests
{
    /// <summary>
    /// Starts the device stand-in that discovery finds, then launches MainActivity once for the
    /// whole run (DiscoveryClient and Application.Current are process-wide).
    /// </summary>
    public class AppFixture
    {
        public static MraController Device;
        public static readonly List<string> Alerts = new List<string>();

        public AppFixture()
        {
            Environment.SetEnvironmentVariable("MERCURY_DISCOVERY_ENDPOINT", "127.0.0.1:30304");
            Device = StartDevice("127.0.0.1", state => { });
            AndroidHost.Launch<MainActivity>();
            Ui.Run(() => MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, alert) =>
            {
                lock (Alerts)
                {
                    Alerts.Add(alert.Title);
                }
            }));
        }

        /// <summary>
        /// Starts a device stand-in on the address, from the shipped state file as changed.
        /// </summary>
        public static MraController StartDevice(string address, Action<DeviceState> change)
        {
            DeviceState state = JsonSerializer.Deserialize<DeviceState>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "state.json")));
            change(state);
            string stateFile = Path.GetTempFileName();
            File.WriteAllText(stateFile, JsonSerializer.Serialize(state));
            MraController device = new MraController(IPAddress.Parse(address), 30304, stateFile);
            device.Start();
            return device;
        }
    }

    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<AppFixture>
    {
    }

    /// <summary>
    /// Reads and drives the app's views on its main thread.
    /// </summary>
    public static class Ui
    {
        public static App.HomePage Home => (App.HomePage)Xamarin.Forms.Application.Current.MainPage;

        public static NavigationPage Navigation => (NavigationPage)Home.Detail;

        public static Page Current => Navigation.CurrentPage;

        public static void Run(Action action)
        {
            AndroidHost.Invoke(action);
        }

        public static T Run<T>(Func<T> function)
        {
            T result = default(T);
            AndroidHost.Invoke(() => result = function());
            return result;
        }

        /// <summary>
        /// Runs the check on the main thread until it holds or ten seconds pass.
        /// </summary>
        public static void WaitFor(Func<bool> check, string what)
        {
            DateTime end = DateTime.Now.AddSeconds(10);
            while (!Run(check) && DateTime.Now < end)
            {
                Thread.Sleep(50);
            }
            Assert.True(Run(check), what);
        }

        public static IEnumerable<Element> Descendants(Element element)
        {
            foreach (Element child in ((IElementController)element).LogicalChildren)
            {
                yield return child;
                foreach (Element descendant in Descendants(child))
                {
                    yield return descendant;
                }
            }
        }

        public static T Find<T>(Element root, Func<T, bool> match) where T : Element
        {
            return Descendants(root).OfType<T>().FirstOrDefault(match);
        }

        public static string[] Texts(Element root)
        {
            return Descendants(root).OfType<Label>().Where(l => l.IsVisible).Select(l => l.Text).ToArray();
        }

        public static void Tap(View view)
        {
            foreach (TapGestureRecognizer recognizer in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
            {
                recognizer.SendTapped(view);
            }
        }

        public static void Click(Element root, string text)
        {
            Find<Button>(root, b => b.Text == text).SendClicked();
        }

        public static void GoHome()
        {
            Run(() => Navigation.PopToRootAsync());
            WaitFor(() => Current is DeviceOverviewPage, "the home page shows");
        }

        public static ListView Menu => Find<ListView>(Home.Master, l => true);

        /// <summary>
        /// Taps the menu's row as the platform does: the row is selected, then tapped.
        /// </summary>
        public static void ChooseMenuItem(int index)
        {
            Menu.NotifyRowTapped(index, null);
        }

        /// <summary>
        /// Sends the reply a device gives to discovery, from that address to the app's port.
        /// </summary>
        public static void SendDiscoveryReply(string fromAddress, string mac)
        {
            using (UdpClient udpClient = new UdpClient(new IPEndPoint(IPAddress.Parse(fromAddress), 0)))
            {
                byte[] reply = Encoding.ASCII.GetBytes("MERCURY 2 " + mac);
                udpClient.Send(reply, reply.Length, new IPEndPoint(IPAddress.Loopback, 30303));
            }
        }

        /// <summary>
        /// Opens Add Device from the home page, enters the address and presses Add.
        /// </summary>
        public static void AddDeviceByAddress(string address)
        {
            GoHome();
            Run(() => Click(Navigation.RootPage, "Add Device"));
            WaitFor(() => Current is ManualAddDevicePage, "Add Device opens its page");
            Run(() =>
            {
                Find<Entry>(Current, e => true).Text = address;
                Click(Current, "Add");
            });
        }

        /// <summary>
        /// Starts a device stand-in named "Device n" on 127.0.0.n, has the app discover it, and
        /// waits until its lighting configuration, the last of its replies, is listed.
        /// </summary>
        public static MraController DiscoverDevice(int n, Action<DeviceState> change)
        {
            MraController device = AppFixture.StartDevice("127.0.0." + n, state =>
            {
                state.SystemName = "Device " + n;
                state.Mac = "00-00-00-00-01-" + n.ToString("X2");
                change(state);
            });
            GoHome();
            SendDiscoveryReply("127.0.0." + n, device.State.Mac);
            string lighting = ValnoZa.General.Utility.PluraliseNumString("(" + device.State.Zones.Count + " Lighting Zone{0}, ", device.State.Zones.Count)
                + ValnoZa.General.Utility.PluraliseNumString(device.State.Circuits.Count + " Circuit{0})", device.State.Circuits.Count);
            WaitFor(() => DeviceRow(device.State.SystemName) != null && Texts(DeviceRow(device.State.SystemName)).Contains(lighting), "the device is listed");
            return device;
        }

        /// <summary>
        /// Taps the device row's icon (0: audio, 1: lighting) and waits for the page.
        /// </summary>
        public static void OpenDevicePage<TPage>(MraController device, int icon)
        {
            GoHome();
            Run(() => Tap(Descendants(DeviceRow(device.State.SystemName)).OfType<Image>().ElementAt(icon)));
            WaitFor(() => Current is TPage, "the row's icon opens its page");
        }

        /// <summary>
        /// The home page's row for the device of that name, or null.
        /// </summary>
        public static Frame DeviceRow(string name)
        {
            return Find<Frame>(Navigation.RootPage, f => Texts(f).Contains(name));
        }
    }
}
