using System.Linq;
using MraDeviceStandIn;
using Xamarin.Forms;
using Xunit;

namespace MercuryApp.Tests
{
    /// <summary>
    /// xUnit runs the test classes of one collection one at a time, so these tests and the other
    /// "App" classes never drive the shared pages at once.
    /// </summary>
    [Collection("App")]
    public class AudioTests
    {
        /// <summary>
        /// The cast throws if the page that ends up current is not an AudioPage.
        /// </summary>
        private static AudioPage OpenAudioPage(MraController device)
        {
            Ui.OpenDevicePage<AudioPage>(device, 0);
            return Ui.Run(() => (AudioPage)Ui.Current);
        }

        /// <summary>
        /// Opens the page of the source that the room plays, by tapping its selected icon.
        /// </summary>
        private static TPage OpenSourcePage<TPage>(MraController device, int room) where TPage : Page
        {
            AudioPage page = OpenAudioPage(device);
            // Four icons mean the room lists every source, so the index tapped below exists.
            Ui.WaitFor(() => SourceIcons(page, room).Length == 4, "the room shows its sources");
            // Icon room - 1 opens a source page only when it is the selected one, so callers start
            // from a state where the room plays input room - 1; the dock test sets this for room 2
            // itself.
            Ui.Run(() => Ui.Tap((View)page.FindByName<StackLayout>("Room" + room + "SourcesStackLayout").Children[room - 1]));
            // The cast fails the test if the tapped source opened a different kind of page.
            return Ui.Run(() => (TPage)Ui.Current);
        }

        private static Frame RoomFrame(AudioPage page, int room)
        {
            return page.FindByName<Frame>("Room" + room + "Frame");
        }

        /// <summary>
        /// The file names of the room's source icons, in input order.
        /// </summary>
        private static string[] SourceIcons(AudioPage page, int room)
        {
            // Every child must be an Image with a file source, or the casts throw; the length
            // counts the sources shown, three in the first test where one of four source types is
            // 0.
            return page.FindByName<StackLayout>("Room" + room + "SourcesStackLayout").Children
                .Select(icon => ((FileImageSource)((Image)icon).Source).File).ToArray();
        }

        /// <summary>
        /// The room's filter and tone images, beside its name.
        /// </summary>
        private static Image RoomImage(AudioPage page, int room, int index)
        {
            // Only Image children are counted, so index 0 is the filter image and 1 the tone image
            // whatever other views share the name's row.
            return ((StackLayout)page.FindByName<Label>("room" + room + "Name").Parent).Children.OfType<Image>().ElementAt(index);
        }

        [Fact]
        public void AudioPageShowsTheRoomsAndSourcesAndSelectsATappedSource()
        {
            MraController device = Ui.DiscoverDevice(10, state =>
            {
                // With HardwareType 1 only the first two room frames are visible, as the assertion
                // on the frames checks.
                state.HardwareType = 1;
                // A source type of 0 gets no icon, so each room shows three icons instead of four.
                state.SourceTypes = new[] { 4, 1, 3, 0 };
            });
            AudioPage page = OpenAudioPage(device);
            Ui.WaitFor(() => SourceIcons(page, 2).Length == 3, "the rooms show their sources");
            Ui.Run(() =>
            {
                Assert.Equal(new[] { true, true, false, false }, Enumerable.Range(1, 4).Select(r => RoomFrame(page, r).IsVisible));
                Assert.Equal("Kitchen", page.FindByName<Label>("room1Name").Text);
                Assert.Equal("Lounge", page.FindByName<Label>("room2Name").Text);
                // The selected icon marks the input each room plays: input 0 for room 1 and input
                // 1 for room 2 at the start.
                Assert.Equal(new[] { "radio_selected.png", "dock_notselected.png", "tv_notselected.png" }, SourceIcons(page, 1));
                Assert.Equal(new[] { "radio_notselected.png", "dock_selected.png", "tv_notselected.png" }, SourceIcons(page, 2));
                // The selection moves on the page at once, before the device answers, since the
                // next assertion runs in the same call.
                Ui.Tap((View)page.FindByName<StackLayout>("Room1SourcesStackLayout").Children[2]);
                Assert.Equal(new[] { "radio_notselected.png", "dock_notselected.png", "tv_selected.png" }, SourceIcons(page, 1));
            });
            // Channels[0] is room 1, and input 2 is the index of the tapped third icon.
            Ui.WaitFor(() => device.State.Channels[0].Input == 2, "select input reaches the device for that room");
            // Room 2 keeps input 1, so the tap changes only its own room.
            Assert.Equal(1, device.State.Channels[1].Input);
        }

        [Fact]
        public void TappingTheSelectedSourceOpensThePageForItsType()
        {
            MraController device = Ui.DiscoverDevice(11, state => state.SourceTypes = new[] { 4, 8, 3, 2 });
            AudioPage page = OpenAudioPage(device);
            Ui.WaitFor(() => SourceIcons(page, 4).Length == 4, "the rooms show their sources");
            // Room n taps its icon n - 1, the one it plays; the fourth source type opens no page,
            // so the audio page stays current.
            foreach (var expected in new[] { (1, typeof(AudioRadioPage)), (2, typeof(AudioDockPage)), (3, typeof(AudioSkyRemotePage)), (4, typeof(AudioPage)) })
            {
                Ui.Run(() =>
                {
                    Ui.Tap((View)page.FindByName<StackLayout>("Room" + expected.Item1 + "SourcesStackLayout").Children[expected.Item1 - 1]);
                    Assert.IsType(expected.Item2, Ui.Current);
                    // Only a pushed page is popped, so each pass taps on the audio page again.
                    if (Ui.Current != page)
                    {
                        Ui.Navigation.PopAsync();
                    }
                });
            }
        }

        [Fact]
        public void MuteVolumeAndPowerReachTheDeviceAndAVolumeMovedMeanwhileFollows()
        {
            MraController device = Ui.DiscoverDevice(12, state => { });
            AudioPage page = OpenAudioPage(device);
            // The last StackLayout in the room's frame holds the mute image, the volume slider and
            // the power image, in that order.
            StackLayout controls = Ui.Run(() => page.FindByName<StackLayout>("Room2StackLayout").Children.OfType<StackLayout>().Last());
            Image mute = Ui.Run(() => (Image)controls.Children[0]);
            Slider volume = Ui.Run(() => (Slider)controls.Children[1]);
            Image power = Ui.Run(() => (Image)controls.Children[2]);

            Ui.Run(() => volume.Value = 100);
            Ui.WaitFor(() => device.State.Channels[1].Volume == 100, "a volume move reaches the device");

            Ui.Run(() => Ui.Tap(mute));
            Ui.WaitFor(() => device.State.Channels[1].Muted && ((FileImageSource)mute.Source).File == "SpeakerMuteIcon", "mute on");
            // This move happens while muted; the wait after unmuting checks that the device ends
            // at 200.
            Ui.Run(() => volume.Value = 200);
            Ui.Run(() => Ui.Tap(mute));
            Ui.WaitFor(() => !device.State.Channels[1].Muted && ((FileImageSource)mute.Source).File == "SpeakerIcon", "mute off");
            Ui.WaitFor(() => device.State.Channels[1].Volume == 200, "the volume moved while muted follows the unmute");

            Ui.Run(() => Ui.Tap(power));
            Ui.WaitFor(() => !device.State.Channels[1].AmpOn && ((FileImageSource)power.Source).File == "PowerOffIcon", "power off");
            // Likewise for power: the volume set while the amplifier is off must be at the device
            // after power-up.
            Ui.Run(() => volume.Value = 60);
            Ui.Run(() => Ui.Tap(power));
            Ui.WaitFor(() => device.State.Channels[1].AmpOn && ((FileImageSource)power.Source).File == "PowerOnIcon", "power on");
            Ui.WaitFor(() => device.State.Channels[1].Volume == 60, "the volume moved while powered down follows the power-up");
            // Room 1 stays unmuted and powered, so mute and power act on room 2 alone.
            Assert.False(device.State.Channels[0].Muted || !device.State.Channels[0].AmpOn);
        }

        [Fact]
        public void RenamingARoomSavesItToTheDevice()
        {
            MraController device = Ui.DiscoverDevice(13, state => { });
            AudioPage page = OpenAudioPage(device);
            Ui.Run(() => Ui.Tap(page.FindByName<Label>("room3Name")));
            Ui.Run(() =>
            {
                Entry entry = Ui.Find<Entry>(page, e => true);
                Assert.Equal("Dining Room", entry.Text);
                entry.Text = "Snug";
                Ui.Click(page, "OK");
            });
            // RoomNames[2] is room 3.
            Ui.WaitFor(() => device.State.RoomNames[2] == "Snug", "the config carries the new room name");
            Ui.WaitFor(() => page.FindByName<Label>("room3Name").Text == "Snug", "the room shows its new name");
        }

        [Fact]
        public void FilteringAnInputHidesItsIconAndKeepsThePlayingInputOn()
        {
            MraController device = Ui.DiscoverDevice(14, state => state.SourceTypes = new[] { 4, 1, 3, 0 });
            AudioPage page = OpenAudioPage(device);
            Ui.WaitFor(() => SourceIcons(page, 1).Length == 3, "the room shows its sources");
            // Image index 0 opens the room's input filter, with one switch per input.
            Ui.Run(() => Ui.Tap(RoomImage(page, 1, 0)));
            Ui.Run(() =>
            {
                Switch[] switches = Ui.Descendants(page).OfType<Switch>().ToArray();
                // The fourth switch is off because its source type is 0.
                Assert.Equal(new[] { true, true, true, false }, switches.Select(s => s.IsToggled));
                // The first switch is disabled because room 1 plays input 0, and the fourth
                // because it has no source; only the middle two can change.
                Assert.Equal(new[] { false, true, true, false }, switches.Select(s => s.IsEnabled));
                // Turning off input 1 must hide only that icon in room 1.
                switches[1].IsToggled = false;
                Ui.Click(page, "OK");
            });
            Ui.WaitFor(() => SourceIcons(page, 1).SequenceEqual(new[] { "radio_selected.png", "tv_notselected.png" }), "the filtered input's icon is hidden");
            // Room 2 keeps its three icons, since the filter belongs to room 1.
            Assert.Equal(3, Ui.Run(() => SourceIcons(page, 2).Length));
        }

        [Fact]
        public void ToneSlidersReachTheDeviceForTheRoom()
        {
            // Channels[2] is room 3, whose tone view is opened by image index 1 below.
            MraController device = Ui.DiscoverDevice(15, state => state.Channels[2].Bass = 200);
            AudioPage page = OpenAudioPage(device);
            Ui.Run(() => Ui.Tap(RoomImage(page, 3, 1)));
            Ui.Run(() =>
            {
                Slider[] sliders = Ui.Descendants(Ui.Find<AudioToneControlView>(page, v => true)).OfType<Slider>().ToArray();
                // The channel state's attenuation and tone codes (a negative one for bass) read back.
                Assert.Equal(new double[] { 130, 100, 200, 127, 128 }, sliders.Select(s => s.Value));
                for (int i = 0; i < sliders.Length; i++)
                {
                    // Sets 10, 30, 50, 70 and 90, which the wait maps in slider order to volume,
                    // input gain, bass, treble and balance.
                    sliders[i].Value = 10 + 20 * i;
                }
            });
            ChannelState room = device.State.Channels[2];
            Ui.WaitFor(() => room.Volume == 10 && room.InputGain == 30 && room.Bass == 50 && room.Treble == 70 && room.Balance == 90, "each tone setting reaches the device");
            // Room 1's volume stays at its starting 128, so the sliders write only room 3's
            // channel.
            Assert.Equal(128, device.State.Channels[0].Volume);
        }

        [Fact]
        public void ConfiguringSourcesSavesThemAndTheIconsFollow()
        {
            MraController device = Ui.DiscoverDevice(16, state => { });
            AudioPage page = OpenAudioPage(device);
            Ui.WaitFor(() => SourceIcons(page, 4).Length == 4, "the rooms show their sources");
            Ui.Run(() => Ui.Click(page, "Configure Sources"));
            Ui.Run(() =>
            {
                Picker[] pickers = Ui.Descendants(page).OfType<Picker>().ToArray();
                // One picker per input, showing the starting source types by name.
                Assert.Equal(new[] { "Radio", "USB Dock", "Sky TV", "CD" }, pickers.Select(p => (string)p.SelectedItem));
                // The wait below expects "Aux" for the fourth input to be stored as source type 6.
                pickers[3].SelectedItem = "Aux";
                Ui.Click(page, "OK");
            });
            Ui.WaitFor(() => device.State.SourceTypes[3] == 6, "the config carries the new source");
            // Room 4 plays input 3, so its new icon is the selected one, while room 1 shows it
            // unselected.
            Ui.WaitFor(() => SourceIcons(page, 4)[3] == "aux_selected.png" && SourceIcons(page, 1)[3] == "aux_notselected.png", "the rooms' icons follow");
        }

        [Fact]
        public void RadioPageSwitchesModesStationsAndPresets()
        {
            MraController device = Ui.DiscoverDevice(17, state => { });
            AudioRadioPage radio = OpenSourcePage<AudioRadioPage>(device, 1);
            System.Func<string, string> text = name => radio.FindByName<Label>(name).Text;
            Ui.WaitFor(() => text("DabId") == "Radio One" && text("DabDls") == "The morning show", "the DAB station shows");

            Ui.Run(() => Ui.Click(radio, "Next"));
            Ui.WaitFor(() => text("DabId") == "Jazz Hour", "next station");
            // In DAB mode this button starts a scan; the last wait checks it is labelled "Scan"
            // there.
            Ui.Run(() => radio.FindByName<Button>("ScanLocalDxButton").SendClicked());
            Ui.WaitFor(() => device.GetLog().Contains("<- DabScan data=0x0000") && text("DabId") == "Radio One", "scan starts on the device");
            Ui.Run(() => Ui.Click(radio, "Next"));
            Ui.WaitFor(() => text("DabId") == "Jazz Hour", "next station");

            MR.Gestures.Button preset2 = Ui.Run(() => Ui.Find<MR.Gestures.Button>(radio, b => b.Text == "2"));
            Ui.Run(() =>
            {
                // A long press stores the current station, Jazz Hour, in preset 2 and turns the
                // button lime at once.
                preset2.RaiseLongPressed(new MR.Gestures.LongPressEventArgs());
                Assert.Equal(Color.Lime, preset2.BackgroundColor);
            });
            Ui.WaitFor(() => device.State.Presets.ContainsKey(2) && preset2.BackgroundColor != Color.Lime, "a long press stores the station and flashes");
            MR.Gestures.Button preset3 = Ui.Run(() => Ui.Find<MR.Gestures.Button>(radio, b => b.Text == "3"));
            // The colour after the flash ends is the preset buttons' resting colour.
            Color presetColour = Ui.Run(() => preset2.BackgroundColor);
            Ui.Run(() =>
            {
                preset2.RaiseLongPressed(new MR.Gestures.LongPressEventArgs());
                preset3.RaiseLongPressed(new MR.Gestures.LongPressEventArgs());
            });
            Ui.WaitFor(() => device.State.Presets.ContainsKey(3), "a second long press stores its station");
            // After 600 ms neither flash may remain, so two overlapping flashes both end on the
            // resting colour.
            System.Threading.Thread.Sleep(600);
            Assert.Equal(new[] { presetColour, presetColour }, Ui.Run(() => new[] { preset2.BackgroundColor, preset3.BackgroundColor }));
            Ui.Run(() => Ui.Click(radio, "Prev"));
            Ui.WaitFor(() => text("DabId") == "Radio One", "previous station");
            // While Radio One plays, a tap on preset 2 recalls Jazz Hour, stored by the long
            // presses.
            Ui.Run(() => preset2.RaiseTapped(new MR.Gestures.TapEventArgs(new[] { new Point(5, 5) }, new Rectangle(0, 0, 40, 40))));
            Ui.WaitFor(() => text("DabId") == "Jazz Hour", "a tap recalls the preset");

            Ui.Run(() => Ui.Click(radio, "FM"));
            // FM mode shows the frequency label and puts the FM station name in DabId.
            Ui.WaitFor(() => device.State.RadioFm && radio.FindByName<Label>("FmFrequency").IsVisible && text("FmFrequency") == "88.100 MHz" && text("DabId") == "Classic", "FM shows the frequency and station");
            Button localDx = Ui.Run(() => radio.FindByName<Button>("ScanLocalDxButton"));
            Assert.Equal("Local", Ui.Run(() => localDx.Text));
            // In FM mode the same button toggles between Local and DX, shown as its text.
            Ui.Run(() => localDx.SendClicked());
            Ui.WaitFor(() => !device.State.FmLocal && localDx.Text == "DX", "Local/DX toggles");
            Ui.Run(() => Ui.Click(radio, "DAB"));
            Ui.WaitFor(() => !device.State.RadioFm && localDx.Text == "Scan" && !radio.FindByName<Label>("FmFrequency").IsVisible, "DAB shows Scan");
        }

        [Fact]
        public void DockPageControlsReachTheDeviceAndShowItsTrack()
        {
            MraController device = Ui.DiscoverDevice(18, state =>
            {
                state.Channels[1].Input = 1;
                // 65000 ms is 1 min 5 s, so the position label starts with "01:".
                state.DockPositionMs = 65000;
            });
            AudioDockPage dock = OpenSourcePage<AudioDockPage>(device, 2);
            System.Func<string, string> text = name => dock.FindByName<Label>(name).Text;
            Ui.WaitFor(() => text("DockArtist") == "The Examples" && text("DockAlbum") == "First Light" && text("DockTrackTitle") == "Opening", "the track shows");
            Ui.WaitFor(() => text("DockTrackPos").StartsWith("01:") && text("DockTrackRemain").StartsWith("01:5"), "the times follow the reported position");

            // The first four images are previous, play, pause and next, in that order, as the taps
            // and their checks below show.
            Image[] controls = Ui.Run(() => Ui.Descendants(dock).OfType<Image>().Take(4).ToArray());
            Ui.Run(() => Ui.Tap(controls[1]));
            Ui.WaitFor(() => device.State.DockPlaying, "play");
            Ui.Run(() => Ui.Tap(controls[2]));
            Ui.WaitFor(() => !device.State.DockPlaying, "pause");
            Ui.Run(() => Ui.Tap(controls[3]));
            Ui.WaitFor(() => device.State.DockTrack == 1 && text("DockTrackTitle") == "Second Song", "next track");
            Ui.Run(() => Ui.Tap(controls[0]));
            Ui.WaitFor(() => device.State.DockTrack == 0 && text("DockTrackTitle") == "Opening", "previous track");
        }

        [Fact]
        public void SkyRemoteSendsTheCodeOfTheTappedButton()
        {
            MraController device = Ui.DiscoverDevice(19, state => { });
            AudioSkyRemotePage sky = OpenSourcePage<AudioSkyRemotePage>(device, 3);
            MR.Gestures.Image remote = Ui.Run(() => Ui.Find<MR.Gestures.Image>(sky, i => true));
            Rectangle view = new Rectangle(0, 0, 400, 600);
            Ui.Run(() =>
            {
                // The 240-wide remote is centred in the 400-wide view: image x is view x - 80.
                remote.RaiseTapped(new MR.Gestures.TapEventArgs(new[] { new Point(201, 200) }, view));
                // Of these four taps, the last with two points at once, the wait below expects
                // exactly two to send a code.
                remote.RaiseTapped(new MR.Gestures.TapEventArgs(new[] { new Point(146, 400) }, view));
                remote.RaiseTapped(new MR.Gestures.TapEventArgs(new[] { new Point(85, 5) }, view));
                remote.RaiseTapped(new MR.Gestures.TapEventArgs(new[] { new Point(201, 200), new Point(146, 400) }, view));
            });
            Ui.WaitFor(() => device.GetLog().Count(l => l.StartsWith("Sky IR")) == 2, "two codes reach the device");
            // The pause lets any later code arrive before the log is checked, so an extra code
            // would fail the assertion.
            System.Threading.Thread.Sleep(500);
            // Both codes name room 3, the room whose source opened the remote.
            Assert.Equal(new[] { "Sky IR room 3 code 931", "Sky IR room 3 code 914" }, device.GetLog().Where(l => l.StartsWith("Sky IR")));
        }
    }
}
