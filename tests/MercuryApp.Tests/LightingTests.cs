using System.Linq;
using MraDeviceStandIn;
using Xamarin.Forms;
using Xunit;

namespace MercuryApp.Tests
{
    [Collection("App")]
    public class LightingTests
    {
        /// <summary>
        /// The background of the current scene's button.
        /// </summary>
        private static readonly Color SelectedColour = Color.FromRgb(103, 58, 183);

        private static LightingZoneListPage OpenZoneList(MraController device)
        {
            Ui.OpenDevicePage<LightingZoneListPage>(device, 1);
            return Ui.Run(() => (LightingZoneListPage)Ui.Current);
        }

        /// <summary>
        /// Each zone frame's name and circuit count.
        /// </summary>
        private static string[][] Zones(LightingZoneListPage page)
        {
            // Each child is a zone frame whose texts begin with the name and the circuit count.
            return page.FindByName<StackLayout>("ZoneListStackLayout").Children.Select(Ui.Texts).ToArray();
        }

        private static bool HasZones(LightingZoneListPage page, params string[] zones)
        {
            // Compares "name: count" strings regardless of order: a frame with texts "Hall" and "2
            // Circuits" gives "Hall: 2 Circuits".
            return Zones(page).Select(z => z[0] + ": " + z[1]).OrderBy(z => z).SequenceEqual(zones.OrderBy(z => z));
        }

        private static int Level(MraController device, int zone, int circuit)
        {
            lock (device.State)
            {
                // First throws when the bus has no such circuit.
                return device.State.Bus.First(c => c.Zone == zone && c.Circuit == circuit).Level;
            }
        }

        /// <summary>
        /// Sets the entries of the current page, in order, then presses its button.
        /// </summary>
        private static void Enter(string button, params string[] texts)
        {
            Ui.Run(() =>
            {
                // Entries are filled in layout order; more texts than entries throws, and a null
                // text leaves its entry null.
                Entry[] entries = Ui.Descendants(Ui.Current).OfType<Entry>().ToArray();
                for (int i = 0; i < texts.Length; i++)
                {
                    entries[i].Text = texts[i];
                }
                Ui.Click(Ui.Current, button);
            });
        }

        private static void ExpectAlert(string title, int alerts)
        {
            // Exactly one new alert must arrive, and its title is checked as the last one
            // recorded.
            Ui.WaitFor(() => AppFixture.Alerts.Count == alerts + 1, title);
            Assert.Equal(title, AppFixture.Alerts.Last());
        }

        [Fact]
        public void ZoneListShowsZonesSwitchesAllOffAndRenamesAZone()
        {
            // Every bus circuit starts at 50, so a level of 0 shows what the switch-off reached.
            MraController device = Ui.DiscoverDevice(20, state => state.Bus.ForEach(c => c.Level = 50));
            LightingZoneListPage page = OpenZoneList(device);
            Ui.WaitFor(() => HasZones(page, "Hall: 2 Circuits", "Patio: 1 Circuits"), "one frame per zone");

            Ui.Run(() => Ui.Click(page, "Switch All Circuits Off"));
            Ui.WaitFor(() => Level(device, 1, 1) == 0 && Level(device, 1, 2) == 0 && Level(device, 2, 1) == 0, "every zone recalls scene 0");
            // The bus circuit in zone 3, which no listed zone holds, keeps 50: only listed zones
            // are switched off.
            Assert.Equal(50, Level(device, 3, 1));

            // Tapping a zone's name opens an entry to rename it.
            Ui.Run(() => Ui.Tap(Ui.Find<Label>(page, l => l.Text == "Patio")));
            Ui.Run(() =>
            {
                Entry entry = Ui.Find<Entry>(page, e => true);
                Assert.Equal("Patio", entry.Text);
                entry.Text = "Terrace";
                Ui.Click(page, "OK");
            });
            Ui.WaitFor(() => device.State.Zones.Any(z => z.Zone == 2 && z.Name == "Terrace"), "the zone is saved with its new name");
            Ui.WaitFor(() => HasZones(page, "Hall: 2 Circuits", "Terrace: 1 Circuits"), "the list shows the new name");
        }

        [Fact]
        public void AddZoneCreatesItsCircuitsAndRejectsBadEntries()
        {
            MraController device = Ui.DiscoverDevice(21, state => { });
            // Lists opened and left before must not take the shown list's updates.
            for (int i = 0; i < 4; i++)
            {
                OpenZoneList(device);
            }
            LightingZoneListPage page = OpenZoneList(device);
            Ui.Run(() => Ui.Click(page, "Add Zone"));
            Ui.WaitFor(() => Ui.Current is LightingManualAddZonePage, "Add Zone opens its page");

            // Zone ID 16 and a count of 17 are rejected, an empty count too, and a null zone ID
            // gives the general "Invalid Entry" alert.
            var bad = new[] { ("16", "3", "Invalid Zone ID"), ("5", "17", "Invalid Number of Circuits"), ("5", "", "Invalid Number of Circuits"), (null, "3", "Invalid Entry") };
            foreach (var entry in bad)
            {
                int alerts = AppFixture.Alerts.Count;
                // The first entry, the name, is left empty on every attempt.
                Enter("Add", "", entry.Item1, entry.Item2);
                ExpectAlert(entry.Item3, alerts);
            }
            // No rejected entry reached the device.
            Assert.Equal(2, device.State.Zones.Count);

            // Zone 5 with 16 circuits is accepted; the empty name becomes "Zone 5", and its
            // circuits are named "Circuit 1" to "Circuit 16".
            Enter("Add", "", "5", "16");
            Ui.WaitFor(() => Ui.Current == page, "the page returns to the list");
            Ui.WaitFor(() => device.State.Zones.Any(z => z.Zone == 5 && z.Name == "Zone 5") && device.State.Circuits.Count(c => c.Zone == 5) == 16, "the zone and its circuits are saved");
            Assert.Equal(Enumerable.Range(1, 16).Select(n => "Circuit " + n), device.State.Circuits.Where(c => c.Zone == 5).OrderBy(c => c.Circuit).Select(c => c.Name));
            Ui.WaitFor(() => HasZones(page, "Hall: 2 Circuits", "Patio: 1 Circuits", "Zone 5: 16 Circuits"), "the list shows the zone");
        }

        [Fact]
        public void AddCircuitAddsTheZonesNextCircuitAndRejectsAnUnknownZone()
        {
            MraController device = Ui.DiscoverDevice(22, state =>
            {
                // Zone 3 gets 16 circuits, which the "Zone Full" alert below shows is enough to
                // fill it.
                state.Zones.Add(new ZoneConfig { Name = "Cellar", Id = 300, Zone = 3, Area = 1 });
                for (int n = 1; n <= 16; n++)
                {
                    state.Circuits.Add(new CircuitConfig { Name = "Cellar " + n, Id = (uint)(300 + n), Circuit = n, Zone = 3, Area = 1 });
                }
            });
            LightingZoneListPage page = OpenZoneList(device);
            Ui.Run(() => Ui.Click(page, "Add Circuit"));
            Ui.WaitFor(() => Ui.Current is LightingManualAddCircuitPage, "Add Circuit opens its page");

            int alerts = AppFixture.Alerts.Count;
            // The entries are zone ID then name; zone 9 is not configured.
            Enter("Add", "9", "");
            ExpectAlert("Invalid Zone ID", alerts);
            Enter("Add", "3", "");
            ExpectAlert("Zone Full", alerts + 1);
            // The 3 starting circuits plus the 16 added: no rejected attempt saved a circuit.
            Assert.Equal(19, device.State.Circuits.Count);

            // Zone 2 already has circuit 1, so the new circuit is number 2 and, with no name
            // entered, is named "Circuit 2".
            Enter("Add", "2", "");
            Ui.WaitFor(() => Ui.Current == page, "the page returns to the list");
            Ui.WaitFor(() => device.State.Circuits.Any(c => c.Zone == 2 && c.Circuit == 2 && c.Name == "Circuit 2"), "the circuit is saved");
            Ui.WaitFor(() => HasZones(page, "Hall: 2 Circuits", "Patio: 2 Circuits", "Cellar: 16 Circuits"), "the list shows the new count");
        }

        private static void Discover(LightingZoneListPage page)
        {
            Ui.Run(() => Ui.Click(page, "Auto Discover"));
            Ui.WaitFor(() => Ui.Current is LightingAutoDiscoveryPage, "Auto Discover opens its page");
            LightingAutoDiscoveryPage discovery = Ui.Run(() => (LightingAutoDiscoveryPage)Ui.Current);
            Ui.Run(() => Ui.Click(discovery, "Start"));
            // Visible status text and progress above 0 mean discovery has started.
            Ui.WaitFor(() => discovery.FindByName<Label>("StatusText").IsVisible && discovery.FindByName<ProgressBar>("DiscoveryProgress").Progress > 0, "discovery shows progress");
            // Up to three 4-second pauses, ending early once Accept shows, before the final wait.
            for (int i = 0; i < 3 && !Ui.Run(() => discovery.FindByName<Button>("AcceptDiscoveryButton").IsVisible); i++)
            {
                System.Threading.Thread.Sleep(4000);
            }
            Ui.WaitFor(() => discovery.FindByName<Button>("AcceptDiscoveryButton").IsVisible, "discovery finishes");
            // The counts come from the bus: four circuits in three zones.
            Assert.Equal(new[] { "Found 3 Zones", "Found 4 Circuits" }, Ui.Run(() => Ui.Texts(discovery).Where(t => t != null && t.StartsWith("Found"))));
        }

        [Fact]
        public void AutoDiscoveryRejectedKeepsTheZonesAndAcceptedReplacesThem()
        {
            // Zone 3's one circuit is number 3: circuit numbers need not run from 1.
            MraController device = Ui.DiscoverDevice(23, state => state.Bus[3].Circuit = 3);
            LightingZoneListPage page = OpenZoneList(device);
            Ui.WaitFor(() => HasZones(page, "Hall: 2 Circuits", "Patio: 1 Circuits"), "the saved zones show");

            Discover(page);
            // Rejecting leaves the saved zones both on the device and on the list.
            Ui.Run(() => Ui.Click(Ui.Current, "Reject"));
            Ui.WaitFor(() => Ui.Current == page, "Reject returns to the list");
            Assert.Equal(new[] { "Hall", "Patio" }, device.State.Zones.Select(z => z.Name).OrderBy(n => n));
            Assert.True(Ui.Run(() => HasZones(page, "Hall: 2 Circuits", "Patio: 1 Circuits")));

            Discover(page);
            Ui.Run(() => Ui.Click(Ui.Current, "Accept"));
            Ui.WaitFor(() => Ui.Current == page, "Accept returns to the list");
            Ui.WaitFor(() => device.State.Circuits.Count == 4 && device.State.Zones.Count == 3, "the discovered zones and circuits are saved");
            // Accepted zones are named by number, and circuits take their bus names.
            Assert.Equal(new[] { "Zone 1", "Zone 2", "Zone 3" }, device.State.Zones.Select(z => z.Name).OrderBy(n => n));
            Assert.Equal(new[] { "Ceiling", "Garden", "Spots", "Wall Lights" }, device.State.Circuits.Select(c => c.Name).OrderBy(n => n));
            // Zone 3's single circuit, numbered 3, still counts as one circuit.
            Ui.WaitFor(() => HasZones(page, "Zone 1: 2 Circuits", "Zone 2: 1 Circuits", "Zone 3: 1 Circuits"), "the list shows the discovered zones");
        }

        private static LightingSceneListPage OpenScenes(MraController device, string zone)
        {
            LightingZoneListPage page = OpenZoneList(device);
            Ui.WaitFor(() => Ui.Find<Label>(page, l => l.Text == zone) != null, "the zone shows");
            // The zone's frame is found by its texts, and tapping it opens that zone's scene list.
            Ui.Run(() => Ui.Tap(Ui.Find<Frame>(page, f => Ui.Texts(f).Contains(zone))));
            Ui.WaitFor(() => Ui.Current is LightingSceneListPage, "a zone opens its scenes");
            return Ui.Run(() => (LightingSceneListPage)Ui.Current);
        }

        private static string Bulb(LightingSceneListPage page, int circuit)
        {
            // The lamp's image file name and level text, such as "lightbulb_dimmed_orange 20%".
            return ((FileImageSource)page.FindByName<Image>("C" + circuit + "LampImage").Source).File + " " + page.FindByName<Label>("C" + circuit + "LampLabel").Text;
        }

        [Fact]
        public void SceneListBulbsFollowTheDeviceAndScenesAreRecalled()
        {
            MraController device = Ui.DiscoverDevice(24, state =>
            {
                // Entry 1 of CurrentScenes is Hall, zone 1, which starts on scene 3.
                state.CurrentScenes[1] = 3;
                state.Bus[1].Level = 20;
            });
            LightingSceneListPage page = OpenScenes(device, "Hall");
            // A level of 0 shows as off, and 20 as dimmed.
            Ui.WaitFor(() => Bulb(page, 1) == "lightbulb_off_black 0%" && Bulb(page, 2) == "lightbulb_dimmed_orange 20%", "the bulbs show the device's levels");
            // Hall has two circuits, so only two lamp images show.
            Assert.Equal(new[] { true, true, false, false }, Ui.Run(() => Enumerable.Range(1, 4).Select(c => page.FindByName<Image>("C" + c + "LampImage").IsVisible)));

            lock (device.State)
            {
                // These levels change on the device side, under the lock that Level also takes.
                device.State.Bus[0].Level = 99;
                device.State.Bus[1].Level = 60;
            }
            // A level of 99 shows as on at 100%.
            Ui.WaitFor(() => Bulb(page, 1) == "lightbulb_on_orange 100%" && Bulb(page, 2) == "lightbulb_dimmed_orange 60%", "the bulbs follow the device's levels");

            Ui.Run(() => Ui.Click(page, "Scene 1"));
            // Recalling scene 1 sets circuit 2 to 40 on the device.
            Ui.WaitFor(() => device.State.CurrentScenes[1] == 1 && Level(device, 1, 2) == 40, "scene 1 is recalled on the device");
            Assert.Equal(SelectedColour, Ui.Run(() => page.FindByName<Button>("Scene1Button").BackgroundColor));
            Ui.WaitFor(() => Bulb(page, 2) == "lightbulb_dimmed_orange 40%", "the bulbs follow the scene");

            Ui.Run(() => Ui.Click(page, "All Off"));
            Ui.WaitFor(() => device.State.CurrentScenes[1] == 0 && Level(device, 1, 1) == 0, "All Off recalls scene 0");
            Ui.Run(() => Ui.Click(page, "Edit"));
            // With scene 0 current, Edit opens nothing.
            Assert.Same(page, Ui.Run(() => Ui.Current));

            Ui.Run(() => Ui.Click(page, "Scene 2"));
            Ui.Run(() => Ui.Click(page, "Edit"));
            // The settings page takes the scene's name as its title.
            Ui.WaitFor(() => Ui.Current is LightingSettingsPage && Ui.Current.Title == "Scene 2", "Edit opens the current scene's settings");
        }

        [Fact]
        public void SceneSettingsSetLevelsRenameCircuitsAndSaveTheScene()
        {
            MraController device = Ui.DiscoverDevice(25, state =>
            {
                // Zone 1 is rebuilt with 16 circuits: circuit 1 is kept, and circuits 2 to 16 are
                // added both in the config and on the bus.
                state.Zones.RemoveAll(z => z.Zone != 1);
                state.Circuits.RemoveAll(c => c.Zone != 1 || c.Circuit > 1);
                state.Bus.RemoveAll(c => c.Zone == 1 && c.Circuit > 1);
                for (int n = 2; n <= 16; n++)
                {
                    state.Circuits.Add(new CircuitConfig { Name = "Light " + n, Id = (uint)(200 + n), Circuit = n, Zone = 1, Area = 1 });
                    state.Bus.Add(new BusCircuit { Area = 1, Zone = 1, Circuit = n, Name = "Light " + n });
                }
                state.CurrentScenes[1] = 1;
            });
            LightingSceneListPage scenes = OpenScenes(device, "Hall");
            Ui.Run(() => Ui.Click(scenes, "Scene 1"));
            Ui.WaitFor(() => Bulb(scenes, 1) == "lightbulb_on_orange 100%" && Bulb(scenes, 2) == "lightbulb_dimmed_orange 40%", "the scene's levels show");
            Ui.Run(() => Ui.Click(scenes, "Edit"));
            Ui.WaitFor(() => Ui.Current is LightingSettingsPage, "Edit opens the scene's settings");
            LightingSettingsPage page = Ui.Run(() => (LightingSettingsPage)Ui.Current);
            System.Func<Slider[]> sliders = () => Ui.Descendants(page).OfType<Slider>().ToArray();
            // One slider per circuit, set from the scene: 99, 40 and 0 for circuits 1, 2 and 16.
            Ui.WaitFor(() => sliders().Length == 16 && sliders()[0].Value == 99 && sliders()[1].Value == 40 && sliders()[15].Value == 0, "one slider per circuit, at the scene's level");

            // Moving a slider sends that circuit's level to the device before any save.
            Ui.Run(() => sliders()[15].Value = 25);
            Ui.WaitFor(() => Level(device, 1, 16) == 25, "a slider sends its level");

            // Circuit 1's starting name is "Hall Ceiling"; tapping it opens the rename entry.
            Ui.Run(() => Ui.Tap(Ui.Find<Label>(page, l => l.Text == "Hall Ceiling")));
            Ui.Run(() =>
            {
                Ui.Find<Entry>(page, e => true).Text = "Main Light";
                Ui.Click(page, "OK");
            });
            Ui.WaitFor(() => device.State.Circuits.Any(c => c.Zone == 1 && c.Circuit == 1 && c.Name == "Main Light"), "the circuit is saved with its new name");
            Ui.WaitFor(() => Ui.Find<Label>(page, l => l.Text == "Main Light") != null, "the circuit shows its new name");

            // Covering and then uncovering the page must not add a second set of sliders.
            Ui.Run(() => Ui.Navigation.PushAsync(new ContentPage()));
            Ui.WaitFor(() => Ui.Current != page, "a page covers the settings");
            Ui.Run(() => Ui.Navigation.PopAsync());
            Ui.WaitFor(() => Ui.Current == page, "the settings show again");
            Assert.Equal(16, Ui.Run(() => sliders().Length));

            Ui.Run(() => Ui.Click(page, "All Off"));
            Ui.WaitFor(() => Enumerable.Range(1, 16).All(c => Level(device, 1, c) == 0), "All Off sends 0 for each circuit");
            Ui.Run(() => sliders()[1].Value = 70);
            Ui.WaitFor(() => Level(device, 1, 2) == 70, "a slider sends its level");
            Ui.Run(() => Ui.Click(page, "Save Settings"));
            // Saving stores the page's levels under "1/1", indexed by circuit: circuit 2 at 70,
            // and circuit 1 at 0 after All Off.
            Ui.WaitFor(() => device.State.Scenes["1/1"][2] == 70 && device.State.Scenes["1/1"][1] == 0, "the scene is stored on the device");
            Ui.WaitFor(() => Ui.Texts(page).Contains("Settings Saved"), "the page says the settings are saved");
        }
    }
}
