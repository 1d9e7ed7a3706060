using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xamarin.Forms;
using Xunit;

namespace MercuryApp.Tests
{
    [Collection("App")]
    public class HomeTests
    {
        /// <summary>
        /// The background a device row takes when selected; the other rows go white.
        /// </summary>
        private static readonly Color MenuColour = Color.FromRgb(209, 196, 233);

        private static int RowCount(string name)
        {
            // Counts the frames whose first text is the name, so a duplicate listing gives more
            // than 1.
            return Ui.Descendants(Ui.Navigation.RootPage).OfType<Frame>().Count(f => Ui.Texts(f).FirstOrDefault() == name);
        }

        [Fact]
        public void StartListsTheDiscoveredDevice()
        {
            Ui.GoHome();
            Ui.WaitFor(() =>
            {
                var row = Ui.DeviceRow("Main House");
                return row != null && Ui.Texts(row).SequenceEqual(new[] { "Main House", "(4 Audio Zones)", "(2 Lighting Zones, 3 Circuits)", "127.0.0.1" });
            }, "the discovered device is listed with its counts and address");
        }

        [Fact]
        public void ADiscoveryReplyFromAListedMacAddsNoRow()
        {
            Ui.GoHome();
            Ui.WaitFor(() => RowCount("Main House") == 1, "the discovered device is listed");
            Ui.SendDiscoveryReply("127.0.0.1", AppFixture.Device.State.Mac);
            // Nothing can be waited for when no row should appear, so a fixed pause gives the
            // reply time to be handled.
            Thread.Sleep(1500);
            Assert.Equal(1, Ui.Run(() => RowCount("Main House")));
        }

        /// <summary>
        /// Reads one request's header from the app and returns its message type.
        /// </summary>
        private static int ReadRequestType(TcpClient link)
        {
            // The header is 8 bytes, and the message type is the 16-bit value at offset 2, read in
            // the machine's byte order.
            byte[] header = new byte[8];
            // With a 5-second timeout, a request that never comes fails the read instead of
            // blocking the test.
            link.ReceiveTimeout = 5000;
            // ReadExactly throws if the link closes before all 8 bytes arrive.
            link.GetStream().ReadExactly(header);
            return BitConverter.ToUInt16(header, 2);
        }

        [Fact]
        public void ADeviceThatDropsTheLinkBeforeReplyingStillGetsTheNextRequest()
        {
            // A loopback address no other test here uses, listening where the MraDevice connects.
            TcpListener listener = new TcpListener(IPAddress.Parse("127.0.0.30"), 4001);
            listener.Start();
            MraDevice device = new MraDevice(IPAddress.Parse("127.0.0.30"));
            device.GetDeviceDescription();
            using (TcpClient link = listener.AcceptTcpClient())
            {
                // 0x0084 is the type the description request carries; leaving the using block
                // closes the link with no reply.
                Assert.Equal(0x0084, ReadRequestType(link));
            }
            // This accept returns only once the device opens a new connection after the dropped
            // one.
            using (TcpClient link = listener.AcceptTcpClient())
            {
                // The request sent now must arrive on the new link.
                device.GetDeviceDescription();
                Assert.Equal(0x0084, ReadRequestType(link));
            }
            device.Dispose();
            listener.Stop();
        }

        [Fact]
        public void AddDeviceByAddressListsItAndRejectsBadAddresses()
        {
            // HardwareType 1 gives two audio zones, as the expected row texts show.
            AppFixture.StartDevice("127.0.0.2", state =>
            {
                state.SystemName = "Garage Unit";
                state.HardwareType = 1;
            });
            Ui.AddDeviceByAddress("127.0.0.2");
            Ui.WaitFor(() =>
            {
                var row = Ui.DeviceRow("Garage Unit");
                return row != null && Ui.Texts(row).SequenceEqual(new[] { "Garage Unit", "(2 Audio Zones)", "(2 Lighting Zones, 3 Circuits)", "127.0.0.2" });
            }, "the device added by address is listed");

            // The row count before the bad addresses, so it can show that none is added.
            int rows = Ui.Run(() => Ui.Descendants(Ui.Navigation.RootPage).OfType<Frame>().Count());
            foreach (string address in new[] { "", "not.an.address" })
            {
                int alerts = AppFixture.Alerts.Count;
                Ui.AddDeviceByAddress(address);
                // Each bad address, whether empty or not an address, raises one "Invalid Address"
                // alert and leaves the add page open.
                Ui.WaitFor(() => AppFixture.Alerts.Count == alerts + 1, "a bad address gives an alert");
                Assert.Equal("Invalid Address", AppFixture.Alerts.Last());
                Assert.True(Ui.Run(() => Ui.Current is ManualAddDevicePage));
            }
            Ui.GoHome();
            // The pause gives a row wrongly added from a bad address time to show in the count.
            Thread.Sleep(1500);
            Assert.Equal(rows, Ui.Run(() => Ui.Descendants(Ui.Navigation.RootPage).OfType<Frame>().Count()));
        }

        [Fact]
        public void AddDemoDeviceListsItAndHidesTheAddButtons()
        {
            Ui.GoHome();
            Ui.Run(() => Ui.Click(Ui.Navigation.RootPage, "Add Demo Device"));
            try
            {
                Ui.WaitFor(() =>
                {
                    var row = Ui.DeviceRow("Demo Device");
                    // The demo device has no network address and is listed as 0.0.0.0.
                    return row != null && Ui.Texts(row).SequenceEqual(new[] { "Demo Device", "(4 Audio Zones)", "(1 Lighting Zone, 5 Circuits)", "0.0.0.0" });
                }, "the demo device is listed");
                Assert.False(Ui.Run(() => Ui.Find<Button>(Ui.Navigation.RootPage, b => b.Text == "Add Device").IsVisible));
                Assert.False(Ui.Run(() => Ui.Find<Button>(Ui.Navigation.RootPage, b => b.Text == "Add Demo Device").IsVisible));
            }
            finally
            {
                // Other tests add devices through the page's Add Device button.
                Ui.Run(() => Ui.Find<Button>(Ui.Navigation.RootPage, b => b.Text == "Add Device").IsVisible = true);
            }
        }

        [Fact]
        public void SelectingARowAndTheMenuOpenThatDevicesPages()
        {
            AppFixture.StartDevice("127.0.0.6", state =>
            {
                state.SystemName = "Annex";
                state.Mac = "00-00-00-00-00-06";
                state.RoomNames = new[] { "Bench", "Store", "Loft", "Yard" };
                // Only zone 1, renamed Workshop, and its circuits remain, so the row reads one
                // lighting zone with two circuits.
                state.Zones.RemoveAll(z => z.Zone != 1);
                state.Zones[0].Name = "Workshop";
                state.Circuits.RemoveAll(c => c.Zone != 1);
            });
            Ui.GoHome();
            Ui.SendDiscoveryReply("127.0.0.6", "00-00-00-00-00-06");
            Ui.WaitFor(() => Ui.DeviceRow("Annex") != null && Ui.Texts(Ui.DeviceRow("Annex")).Contains("(1 Lighting Zone, 2 Circuits)"), "the device is listed");
            Ui.WaitFor(() => Ui.DeviceRow("Main House") != null, "the discovered device is listed");
            // The list is rebuilt on each reply that changes it: let the last rebuild pass.
            Thread.Sleep(1500);
            Ui.Run(() =>
            {
                Frame house = Ui.DeviceRow("Main House");
                Frame annex = Ui.DeviceRow("Annex");
                // Tapping a row selects it; tapping another moves the selection and turns the
                // first row white.
                Ui.Tap(house);
                Assert.Equal(MenuColour, house.BackgroundColor);
                Ui.Tap(annex);
                Assert.Equal(MenuColour, annex.BackgroundColor);
                Assert.Equal(Color.White, house.BackgroundColor);

                // Menu item 1 opens the lighting zone list of the selected device, the Annex, as
                // the Workshop check below shows.
                Ui.ChooseMenuItem(1);
                Assert.IsType<LightingZoneListPage>(Ui.Current);
            });
            Ui.WaitFor(() => Ui.Texts(Ui.Current).Contains("Workshop"), "the zone list is the selected device's");
            Ui.Run(() => Ui.ChooseMenuItem(2));
            Ui.WaitFor(() => Ui.Current is AudioPage && Ui.Texts(Ui.Current).Contains("Bench"), "the audio page is the selected device's");
            Ui.Run(() =>
            {
                Ui.ChooseMenuItem(0);
                Assert.IsType<DeviceOverviewPage>(Ui.Current);
                Ui.ChooseMenuItem(4);
                Assert.IsType<InfoPage>(Ui.Current);
                Assert.Contains("Version 1.56", Ui.Texts(Ui.Current));
                Ui.ChooseMenuItem(0);

                ((DeviceOverviewPage)Ui.Navigation.RootPage).SelectedDevice = null;
                Ui.ChooseMenuItem(1);
                Ui.ChooseMenuItem(2);
                Assert.IsType<DeviceOverviewPage>(Ui.Current);
            });
        }

        [Fact]
        public void RenameDeviceReachesTheDeviceAndComesBackIntact()
        {
            MraDeviceStandIn.MraController device = AppFixture.StartDevice("127.0.0.3", state =>
            {
                state.SystemName = "Spare Unit";
                state.Mac = "00-00-00-00-00-03";
            });
            Ui.GoHome();
            Ui.SendDiscoveryReply("127.0.0.3", "00-00-00-00-00-03");
            Ui.WaitFor(() => Ui.DeviceRow("Spare Unit") != null, "the device is listed");
            Ui.Run(() => Ui.Tap(Ui.Find<Label>(Ui.DeviceRow("Spare Unit"), l => l.Text == "Spare Unit")));
            Ui.Run(() =>
            {
                Entry entry = Ui.Find<Entry>(Ui.Current, e => true);
                Assert.Equal("Spare Unit", entry.Text);
                // A non-ASCII name checks that its characters survive both the set config and the
                // name the device reports back.
                entry.Text = "Küche";
                Ui.Click(Ui.Current, "OK");
            });
            Ui.WaitFor(() => device.State.SystemName == "Küche", "set config carries the new name");
            Ui.WaitFor(() => Ui.DeviceRow("Küche") != null, "the row shows the new name");

            // Added again by address, the device reports the name it stored.
            Ui.AddDeviceByAddress("127.0.0.3");
            // The listed row and the row added by address both show the name, so adding by address
            // lists the device a second time.
            Ui.WaitFor(() => Ui.Descendants(Ui.Navigation.RootPage).OfType<Frame>().Count(f => Ui.Texts(f).Contains("Küche")) == 2, "the reported name reads back intact");
        }

        [Fact]
        public void MenuRowsShowTheirImageAndTextAndATapClosesTheMenu()
        {
            // Only the info icon's file name carries an extension.
            string[] images = { "MenuHomeIcon", "MenuSmallPurpleLamp", "MenuSmallPurpleSound", "MenuHelpIcon", "MenuInfoIcon.png" };
            string[] texts = { "Home", "Lighting", "Sound", "Help", "Info" };
            Ui.GoHome();
            Ui.Run(() =>
            {
                for (int i = 0; i < texts.Length; i++)
                {
                    View row = ((ViewCell)Ui.Menu.TemplatedItems[i]).View;
                    Assert.Equal(images[i], ((FileImageSource)Ui.Find<Image>(row, x => true).Source).File);
                    Assert.Equal(texts[i], Ui.Find<Label>(row, x => true).Text);
                }
                // The menu is opened first so that the check below shows choosing an item closed
                // it.
                Ui.Home.IsPresented = true;
                Ui.ChooseMenuItem(3);
                Assert.False(Ui.Home.IsPresented);
            });
        }

        [Fact]
        public void TheRenderersHideTheActionBarIconAndCentreAndColourPickers()
        {
            // The action bar icon is a colour drawable with alpha 0, so nothing shows.
            var icon = (Android.Graphics.Drawables.ColorDrawable)((Android.App.Activity)Forms.Context).ActionBar.Icon;
            Assert.Equal(0, icon.Color.A);

            Ui.GoHome();
            Ui.WaitFor(() => Ui.DeviceRow("Main House") != null, "the discovered device is listed");
            // The image in a device row opens that device's audio page.
            Ui.Run(() => Ui.Tap(Ui.Find<Image>(Ui.DeviceRow("Main House"), i => true)));
            Ui.WaitFor(() => Ui.Current is AudioPage, "the audio icon opens the audio page");
            Ui.Run(() => Ui.Click(Ui.Current, "Configure Sources"));
            Ui.Run(() =>
            {
                Picker picker = Ui.Find<Picker>(Ui.Current, p => p.IsVisible);
                // The picker is drawn by the app's custom renderer, whose Android control has
                // centred text in colour 103, 58, 183.
                var renderer = (MercuryApp.Droid.CustomPickerRenderer)Xamarin.Forms.Platform.Android.Platform.GetRenderer(picker);
                Assert.Equal(Android.Views.TextAlignment.Center, renderer.Control.TextAlignment);
                Assert.Equal(new Android.Graphics.Color(103, 58, 183, 255), renderer.Control.TextColor);
            });
        }
    }
}
