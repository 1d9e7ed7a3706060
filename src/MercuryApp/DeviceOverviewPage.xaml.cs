/*
 * Shows one tappable card for each device the discovery client holds, and rebuilds the whole list
 * on the main thread whenever a one-second timer finds that the client reports a change. Each card
 * shows the device name, an audio and lighting summary and its IP address. Tapping a card
 * highlights it and records SelectedDevice. Tapping its audio or lighting icon also pushes that
 * device's page. Tapping the name opens an edit popup whose callback saves the new name and marks
 * the list changed, so the next timer tick redraws it. The demo button builds a simulated device
 * and hands it to the discovery client.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace MercuryApp
{
    public partial class DeviceOverviewPage : ContentPage, IDisposable
    {
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, not the UI thread. It keeps
        /// running from construction until Dispose.
        /// </summary>
        private System.Timers.Timer m_checkDeviceListTimer;
        /// <summary>
        /// Held across the stack-depth check and the page push in both icon tap handlers, so those
        /// two steps run together. WaitOne and ReleaseMutex are in the same handler, which keeps
        /// the mutex on one thread as Mutex requires.
        /// </summary>
        private System.Threading.Mutex m_tapHandlerMutex;
        /// <summary>
        /// The single highlighted card. Cards are rebuilt from scratch on each refresh, so after a
        /// refresh this can point at a frame no longer on screen, while every new frame starts
        /// white.
        /// </summary>
        private Frame previousTappedFrame;

        public DeviceOverviewPage()
        {
            InitializeComponent();

            // iOS has 20 pixels/points at the top that gets stolen by the status bar
            Padding = new Thickness(0, Device.OnPlatform(iOS: 20, Android: 0, WinPhone: 0), 0, 0);

            // Create a mutex to protect the tap handlers
            m_tapHandlerMutex = new System.Threading.Mutex();
            
            // Set the background colour of the stack layout
            DeviceOverviewPageStackLayout.BackgroundColor = Skinning.GetLightGreyBackgroundColour();

            // Refresh our list of devices occasionally if it requires it
            m_checkDeviceListTimer = new System.Timers.Timer(1000.0);
            // With the 1000 ms interval, the change check runs about once a second.
            m_checkDeviceListTimer.Elapsed += OnRefreshTimerExpired;
            // Polling starts in the constructor, so it runs before the page is shown and continues
            // until Dispose is called.
            m_checkDeviceListTimer.Start();
        }

        public void Dispose()
        {
            // Stopping first ends further ticks before the timer and the mutex are released.
            m_checkDeviceListTimer.Stop();
            m_checkDeviceListTimer.Dispose();
            m_tapHandlerMutex.Dispose();
        }

        private void OnRefreshTimerExpired(Object sender, EventArgs e)
        {
            // A tick rebuilds only when this call reports a change, so quiet ticks cost nothing
            // and several changes inside one second give one rebuild.
            if (DiscoveryClient.GetInstance().GetDiscoveredDevicesHaveChangedAndClear())
                UpdateDeviceList();
        }

        public void UpdateDeviceList()
        {
            // Called from the timer thread, so the rebuild is posted to the main thread, where
            // Xamarin.Forms views must be changed.
            Device.BeginInvokeOnMainThread(() =>
            {
                // The whole card list is replaced, so any highlight is lost, although
                // SelectedDevice keeps its last value.
                DeviceOverviewScrollView.Content = CreateDeviceListView();
            });
        }

        private void OnAddDeviceButton(object sender, EventArgs e)
        {
            // The new page is given this page as a reference.
            Navigation.PushAsync(new ManualAddDevicePage(this));
        }

        private void OnAddDemoDeviceButton(object sender, EventArgs e)
        {
            // Hiding both buttons means one demo device can be added for each page instance.
            AddDeviceButton.IsVisible = false;
            AddDemoDeviceButton.IsVisible = false;

            // Create a demo device for simulation
            MraDevice basicMraDevice = new MraDevice(System.Net.IPAddress.Any);
            basicMraDevice.MraConfigSystemName = "Demo Device";
            // The input and room counts are set to the maxima, so the demo shows the fullest audio
            // setup.
            basicMraDevice.AudioNumInputs = MraDevice.MaxAudioInputs;
            basicMraDevice.AudioNumRooms = MraDevice.AudioMaxRooms;
            basicMraDevice.MraConfigHasLighting = true;

            // Inputs are numbered from 1 here, and each of inputs 1 to 4 gets a different source
            // type.
            basicMraDevice.Audio.AudioSetSourceType(1, MraDevice.AudioControl.MraAudioSourceType.MraConfigSourceTypeRadio);
            basicMraDevice.Audio.AudioSetSourceType(2, MraDevice.AudioControl.MraAudioSourceType.MraConfigSourceTypeBluetooth);
            basicMraDevice.Audio.AudioSetSourceType(3, MraDevice.AudioControl.MraAudioSourceType.MraConfigSourceTypeSky);
            basicMraDevice.Audio.AudioSetSourceType(4, MraDevice.AudioControl.MraAudioSourceType.MraConfigSourceTypeAux);

            // Room n is given source n, so rooms 1 to 4 each play a different input.
            basicMraDevice.Audio.AudioSetRoomSource(1, 1);
            basicMraDevice.Audio.AudioSetRoomSource(2, 2);
            basicMraDevice.Audio.AudioSetRoomSource(3, 3);
            basicMraDevice.Audio.AudioSetRoomSource(4, 4);

            byte roomNum = 1;
            byte zoneNum = 7;
            // With zoneNum 7, this creates a zone named "Zone 7" in room 1, with a fresh unique
            // id.
            basicMraDevice.Lighting.LightingZones.SetLightingZone(basicMraDevice, "Zone " + zoneNum.ToString(), MraDevice.GetNextUniqueId(), roomNum, zoneNum);

            // The zone is read back by its number. If it is not found, the circuits are skipped
            // and the device is added without them.
            MraDevice.LightingControl.LightingZone lightingZone = basicMraDevice.Lighting.LightingZones.GetLightingZone(zoneNum);
            if (lightingZone != null)
            {
                // Five circuits numbered 1 to 5 in zone 7, each with the same final argument 0.
                lightingZone.SetLightingCircuit("Circuit 1", MraDevice.GetNextUniqueId(), roomNum, zoneNum, 1, 0);
                lightingZone.SetLightingCircuit("Circuit 2", MraDevice.GetNextUniqueId(), roomNum, zoneNum, 2, 0);
                lightingZone.SetLightingCircuit("Circuit 3", MraDevice.GetNextUniqueId(), roomNum, zoneNum, 3, 0);
                lightingZone.SetLightingCircuit("Circuit 4", MraDevice.GetNextUniqueId(), roomNum, zoneNum, 4, 0);
                lightingZone.SetLightingCircuit("Circuit 5", MraDevice.GetNextUniqueId(), roomNum, zoneNum, 5, 0);
            }

            // Nothing here redraws the list. The card appears only when a later timer tick sees
            // the discovery client report a change.
            DiscoveryClient.GetInstance().AddDevice(basicMraDevice);
        }

        /// <summary>
        /// Creates the device list view of the discovered devices
        /// </summary>
        private View CreateDeviceListView()
        {
            // Cards follow the order of this list, and an empty list gives an empty padded layout.
            List<MraDevice> discoveredDevices = DiscoveryClient.GetInstance().GetDiscoveredDevices();
            int numberOfDevices = discoveredDevices.Count;
            StackLayout verticalStackLayout = new StackLayout()
            {
                BackgroundColor = Skinning.GetLightGreyBackgroundColour(),
                Orientation = StackOrientation.Vertical,
                Padding = 20,
                Spacing = 15,
            };

            // Create the children
            if (numberOfDevices > 0)
            {
                foreach (MraDevice mraDevice in discoveredDevices)
                {
                    verticalStackLayout.Children.Add(CreateDeviceView(mraDevice));
                }
            }
            return verticalStackLayout;
        }

        /// <summary>
        /// Builds one card: a white shadowed frame around a row of the info column, then the audio
        /// icon and the lighting icon when the device has them.
        /// </summary>
        private View CreateDeviceView(MraDevice mraDevice)
        {
            // The horizontal stack layout
            StackLayout horizontalStackLayout = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 20,
                Padding = 5
            };

            // And the frame so we can mark when it's selected
            Frame frame = new Frame
            {
                BackgroundColor = Color.White,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HasShadow = true,
                Padding = 5,
                Content = horizontalStackLayout
            };

            // Create the children
            horizontalStackLayout.Children.Add(CreateDeviceInfoView(mraDevice));

            // Add audio icon
            if (mraDevice.AudioNumRooms > 0)
            {
                // The audio icon appears only when the room count is above zero, which matches the
                // "(No Audio)" text in the info column.
                horizontalStackLayout.Children.Add(CreateAudioImageButton(mraDevice, frame, "music_note.png"));
            }

            // Add lighting icon
            if (mraDevice.MraConfigHasLighting)
            {
                horizontalStackLayout.Children.Add(CreateLightingImageButton(mraDevice, frame, "lightbulb_on_black.png"));
            }

            // Create the tap handler
            var tapGestureRecognizer = new TapGestureRecognizer();
            // The lambda captures this card's frame and device, so each card's handler selects its
            // own device.
            tapGestureRecognizer.Tapped += (s, e) =>
            {
                OnFrameTapped(frame, mraDevice);
            };

            // Mark the whole frame as tappable
            frame.GestureRecognizers.Add(tapGestureRecognizer);

            return frame;
        }

        /// <summary>
        /// Keeps track of the selected device
        /// </summary>
        public MraDevice SelectedDevice { get; set; }

        /// <summary>
        /// Tapping the highlighted card again leaves the colours as they are, but SelectedDevice is
        /// still reassigned.
        /// </summary>
        private void OnFrameTapped(Frame frame, MraDevice mraDevice)
        {
            // Mark the tapped frame to be obviously different from the others
            if (frame != previousTappedFrame)
            {
                //  And set the previous one back to normal
                if (previousTappedFrame != null)
                {
                    // White matches the colour CreateDeviceView gives every new card.
                    previousTappedFrame.BackgroundColor = Color.White;
                }

                // Select the tapped frame
                frame.BackgroundColor = Skinning.GetMenuBackroundColour();
                previousTappedFrame = frame;
            }

            // Keep track of which device has been selected
            SelectedDevice = mraDevice;
        }

        /// <summary>
        /// Builds the card's text column, top to bottom: name, audio summary, lighting summary and
        /// IP address.
        /// </summary>
        private View CreateDeviceInfoView(MraDevice mraDevice)
        {
            // Create a stack layout
            StackLayout stackLayout = new StackLayout()
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };

            // Label for device name
            Label nameLabel = new Label()
            {
                Text = mraDevice.MraConfigSystemName,
                TextColor = Skinning.GetTextColour(),
                FontSize = Skinning.GetLargeFontSize(),
                FontAttributes = FontAttributes.Bold
            };

            // Allow it to be tapped and changed
            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += (s, e) =>
            {
                // The popup later calls SetDeviceName with this device and the text that was
                // entered.
                EditableTextView.EditText(this, "Device Name", mraDevice.MraConfigSystemName, SetDeviceName, mraDevice);
            };
            nameLabel.GestureRecognizers.Add(tapGestureRecognizer);

            // Add it to the stack layout
            stackLayout.Children.Add(nameLabel);

            // Add number of audio zones
            String audioDescription = "(No Audio)";
            if (mraDevice.AudioNumRooms > 0)
            {
                // The count is already put into the text, and the {0} placeholder is left for
                // PluraliseNumString, which is passed the same count.
                audioDescription = ValnoZa.General.Utility.PluraliseNumString("(" + mraDevice.AudioNumRooms.ToString() + " Audio Zone{0})", mraDevice.AudioNumRooms);
            }
            stackLayout.Children.Add(new Label
            {
                Text = audioDescription,
                TextColor = Skinning.GetTextColour(),
                FontSize = Skinning.GetLargeFontSize(),
                FontAttributes = FontAttributes.Bold
            });

            // Add number of zones and circuits
            String lightingDescription = "(No Lighting)";
            if (mraDevice.MraConfigHasLighting)
            {
                // Counts are read when the row is built; each zone and circuit reply flags the
                // list for a rebuild, so the row follows what the device reports.
                var numZones = mraDevice.Lighting.LightingZones.GetNumLightingZones();
                var numCircuits = mraDevice.Lighting.LightingZones.GetNumCircuits();
                // The two counts are read separately, so a device with lighting but no zones still
                // gets both parts inside one pair of brackets.
                lightingDescription =   "(" +  ValnoZa.General.Utility.PluraliseNumString(numZones.ToString() + " Lighting Zone{0}", numZones) 
                                        + ", " + ValnoZa.General.Utility.PluraliseNumString(numCircuits.ToString() + " Circuit{0}", numCircuits) + ")";
            }
            stackLayout.Children.Add(new Label
            {
                Text = lightingDescription,
                TextColor = Skinning.GetTextColour(),
                FontSize = Skinning.GetSmallFontSize(),
                FontAttributes = FontAttributes.Bold
            });

            // Label for IP address
            stackLayout.Children.Add(new Label
            {
                Text = mraDevice.DeviceIPAddress.ToString(),
                TextColor = Skinning.GetTextColour(),
                FontSize = Skinning.GetVerySmallFontSize(),
                FontAttributes = FontAttributes.Bold
            });

            // Return the created stack layout
            return stackLayout;
        }

        /// <summary>
        /// An Image that carries its device, so a tap handler can take the device from the sender.
        /// </summary>
        private class DeviceImage : Image
        {
            public DeviceImage(MraDevice inMraDevice)
            {
                mraDevice = inMraDevice;
            }
            public MraDevice mraDevice { get; set; }
        }

        private View CreateAudioImageButton(MraDevice mraDevice, Frame frame, String imageName)
        {
            DeviceImage audioImageButton = new DeviceImage(mraDevice);
            audioImageButton.VerticalOptions = LayoutOptions.Center;
            audioImageButton.HorizontalOptions = LayoutOptions.End;
            audioImageButton.Source = imageName;

            // Handle tap
            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += (s, e) =>
            {
                // Navigation happens only while this page is the only one on the stack, so a tap
                // made while another page is pushed on top does nothing.
                m_tapHandlerMutex.WaitOne();
                if (Navigation.NavigationStack.Count == 1)
                {
                    OnFrameTapped(frame, mraDevice);
                    // The sender is the image the recognizer is attached to, so the cast gives
                    // back the same device the lambda captured.
                    DeviceImage deviceImage = s as DeviceImage;
                    Navigation.PushAsync(new AudioPage(deviceImage.mraDevice));
                }
                m_tapHandlerMutex.ReleaseMutex();
            };
            audioImageButton.GestureRecognizers.Add(tapGestureRecognizer);
            return audioImageButton;
        }

        private View CreateLightingImageButton(MraDevice mraDevice, Frame frame, String imageName)
        {
            DeviceImage lightingImageButton = new DeviceImage(mraDevice);
            lightingImageButton.VerticalOptions = LayoutOptions.Center;
            lightingImageButton.HorizontalOptions = LayoutOptions.End;
            lightingImageButton.Source = imageName;

            // Handle tap
            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += (s, e) =>
            {
                m_tapHandlerMutex.WaitOne();
                if (Navigation.NavigationStack.Count == 1)
                {
                    OnFrameTapped(frame, mraDevice);

                    // This is the same sender-to-device path as the audio handler, but with a
                    // direct cast.
                    DeviceImage deviceImage = (DeviceImage)s;
                    Navigation.PushAsync(new LightingZoneListPage(deviceImage.mraDevice));
                }
                m_tapHandlerMutex.ReleaseMutex();
            };
            lightingImageButton.GestureRecognizers.Add(tapGestureRecognizer);
            return lightingImageButton;
        }

        /// <summary>
        /// Callback for setting the device name.
        /// </summary>
        /// <param name="callbackFnArg">The device to rename</param>
        /// <param name="newText">The new device name</param>
        private void SetDeviceName(Object callbackFnArg, String newText)
        {
            // Any argument that is not an MraDevice is ignored, with no rename or save.
            MraDevice mraDevice = callbackFnArg as MraDevice;
            if (mraDevice != null)
            {
                mraDevice.MraConfigSystemName = newText;

                // Save it back to the device
                mraDevice.Audio.SaveConfigToMRA();

                // Force an update
                DiscoveryClient.GetInstance().SetDiscoveredDevicesHaveChanged();
            }
        }
    }
}
