/*
 * Shows the audio control page for a multi-room device. Each of four room panels declared in XAML
 * gets a name label, a row of source icons and a mute, volume and power control. Room data comes
 * from MraDevice: RefreshRoom reads each room's RoomInfo, rebuilds its icons through
 * SetInputSourceIcons and AddSourceIcon, and posts label and control updates to the main thread.
 * Tapping an icon goes through SourceSelectIconTapHandler to SelectRoomSource. That either
 * switches the room's input on the device and moves the highlight, or pushes a source-specific
 * page when the tapped input is already current. The static UpdateAudioPage lets other code
 * refresh the most recently constructed page.
 */
using System;
using System.Threading;
using XLabs.Forms.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MercuryApp
{
    public partial class AudioPage : ContentPage
	{
        #region Properties
        /// <summary>
        /// Bundles the XAML controls of one room panel with its MuteVolumePowerControl, so code can
        /// reach a room's widgets by index into m_roomGuiInfo instead of through the room1 to room4
        /// field names.
        /// </summary>
        private class RoomGuiInfo
        {
            public RoomGuiInfo()
            {
                // Zero is the value SelectRoomSource treats as no input selected;
                // SetInputSourceIcons overwrites it with the device's value on each refresh.
                this.CurrentAudioInputChannel = 0;
            }

            public StackLayout RoomStackLayout
            {
                get;
                set;
            }

            public Label RoomName
            {
                get;
                set;
            }

            public Frame RoomFrame
            {
                get;
                set;
            }

            public byte CurrentAudioInputChannel
            {
                get;
                set;
            }

            public MuteVolumePowerControl MuteVolumePowerControl
            {
                get;
                set;
            }
        }

        private object m_lockObject = new object();
        private MraDevice m_mraDevice;
        /// <summary>
        /// Indexed [room - 1, input channel - 1]; each slot holds the icon AddSourceIcon last
        /// created for that pair, which SelectRoomSource later restyles to move the highlight.
        /// </summary>
        private Image[,] m_sourceIcons;
        /// <summary>
        /// Set by the constructor to the newest page so the static UpdateAudioPage can reach it
        /// without a reference.
        /// </summary>
        private static AudioPage m_instance = null;
        /// <summary>
        /// Serialises SourceSelectIconTapHandler so one tap's source change finishes before another
        /// starts.
        /// </summary>
        private Mutex m_tapHandlerMutex;
        /// <summary>
        /// Indexed by room number minus one and filled for rooms 1 to 4 by InitialseRoomGuiInfo.
        /// </summary>
        private RoomGuiInfo[] m_roomGuiInfo;

        /// <summary>
        /// Does nothing when no page has been constructed; otherwise re-reads every room from the
        /// device and redraws it.
        /// </summary>
        public static void UpdateAudioPage()
        {
            if (m_instance != null)
            {
                m_instance.RefreshAllRooms();
            }
        }
        #endregion

        #region Construction/Destruction
        public AudioPage(MraDevice mraDevice)
        {
            this.m_mraDevice = mraDevice;
            this.m_tapHandlerMutex = new Mutex();

            // The XAML controls (room frames, labels, layouts) exist only after this call, so
            // every step below that touches them must follow it.
            this.InitializeComponent();

            // Needs both the XAML controls and m_mraDevice, which are set above.
            this.InitialseRoomGuiInfo();

            // Publishes this page for UpdateAudioPage. The icon grid allocated next is sized by
            // the device's actual room count and the maximum input count, and it must exist before
            // RefreshAllRooms at the end of the constructor fills it.
            m_instance = this;

            //Create image holders
            this.m_sourceIcons = new Image[this.m_mraDevice.AudioNumRooms, MraDevice.MaxAudioInputs];

            // Device.OnPlatform takes the iOS, Android and Windows Phone values in that order, so
            // only iOS gets a 20-unit top inset.
            this.Padding = new Thickness(0, Device.OnPlatform(20, 0, 0), 0, 0);

            this.AudioPageStackLayout.BackgroundColor = Skinning.GetLightGreyBackgroundColour();

            this.room1Name.TextColor = Skinning.GetTextColour();
            this.room1Name.FontSize = Skinning.GetLargeFontSize();

            this.room2Name.TextColor = Skinning.GetTextColour();
            this.room2Name.FontSize = Skinning.GetLargeFontSize();

            this.room3Name.TextColor = Skinning.GetTextColour();
            this.room3Name.FontSize = Skinning.GetLargeFontSize();

            this.room4Name.TextColor = Skinning.GetTextColour();
            this.room4Name.FontSize = Skinning.GetLargeFontSize();

            // Created in code rather than XAML and appended after the layout's existing children,
            // so it sits at the bottom of AudioPageStackLayout.
            Button configSourcesButton = new Button();
            configSourcesButton.Text = "Configure Sources";
            configSourcesButton.Clicked += OnConfigSourcesButton;

            this.AudioPageStackLayout.Children.Add(new Frame { BackgroundColor = Color.White, Content = configSourcesButton, HasShadow = true, Padding = 5 });

            //Fill in Room Info
            this.RefreshAllRooms();
        }

        ~AudioPage()
        {
            // Only this page's own reference is cleared, not that of a newer page.
            if (m_instance == this)
            {
                m_instance = null;
            }
        }

        /// <summary>
        /// Builds the four RoomGuiInfo entries. Each MuteVolumePowerControl receives the device,
        /// the 1-based room number and that room's XAML stack layout to hold its controls, and it
        /// is refreshed once straight away. The array is sized by AudioMaxRooms, but only slots 0
        /// to 3 are filled here.
        /// </summary>
        private void InitialseRoomGuiInfo()
        {
            this.m_roomGuiInfo = new RoomGuiInfo[MraDevice.AudioMaxRooms];

            this.m_roomGuiInfo[0] = new RoomGuiInfo();
            this.m_roomGuiInfo[0].RoomFrame = this.Room1Frame;
            this.m_roomGuiInfo[0].RoomName = this.room1Name;
            this.m_roomGuiInfo[0].RoomStackLayout = this.Room1SourcesStackLayout;
            this.m_roomGuiInfo[0].MuteVolumePowerControl = new MuteVolumePowerControl(
                this.m_mraDevice,
                1,
                this.Room1StackLayout,
                null,
                null,
                null);
            this.m_roomGuiInfo[0].MuteVolumePowerControl.RefreshControls();

            this.m_roomGuiInfo[1] = new RoomGuiInfo();
            this.m_roomGuiInfo[1].RoomFrame = this.Room2Frame;
            this.m_roomGuiInfo[1].RoomName = this.room2Name;
            this.m_roomGuiInfo[1].RoomStackLayout = this.Room2SourcesStackLayout;
            this.m_roomGuiInfo[1].MuteVolumePowerControl = new MuteVolumePowerControl(
                this.m_mraDevice,
                2,
                this.Room2StackLayout,
                null,
                null,
                null);
            this.m_roomGuiInfo[1].MuteVolumePowerControl.RefreshControls();

            this.m_roomGuiInfo[2] = new RoomGuiInfo();
            this.m_roomGuiInfo[2].RoomFrame = this.Room3Frame;
            this.m_roomGuiInfo[2].RoomName = this.room3Name;
            this.m_roomGuiInfo[2].RoomStackLayout = this.Room3SourcesStackLayout;
            this.m_roomGuiInfo[2].MuteVolumePowerControl = new MuteVolumePowerControl(
                this.m_mraDevice,
                3,
                this.Room3StackLayout,
                null,
                null,
                null);
            this.m_roomGuiInfo[2].MuteVolumePowerControl.RefreshControls();

            this.m_roomGuiInfo[3] = new RoomGuiInfo();
            this.m_roomGuiInfo[3].RoomFrame = this.Room4Frame;
            this.m_roomGuiInfo[3].RoomName = this.room4Name;
            this.m_roomGuiInfo[3].RoomStackLayout = this.Room4SourcesStackLayout;
            this.m_roomGuiInfo[3].MuteVolumePowerControl = new MuteVolumePowerControl(
                this.m_mraDevice,
                4,
                this.Room4StackLayout,
                null,
                null,
                null);
            this.m_roomGuiInfo[3].MuteVolumePowerControl.RefreshControls();
        }

        private void OnConfigSourcesButton(object sender, EventArgs e)
        {
            // The page's XAML root is expected to be a PopupLayout; the popup views opened from
            // this page are shown inside it, over the page content.
            PopupLayout popupLayout = this.Content as PopupLayout;

            AudioSourcesCfgView sourcesCfgView = new AudioSourcesCfgView(
                this.m_mraDevice,
                popupLayout,
                this);

            sourcesCfgView.HorizontalOptions = LayoutOptions.Center;
            sourcesCfgView.VerticalOptions = LayoutOptions.Start;

            sourcesCfgView.BackgroundColor = Skinning.GetLightGreyBackgroundColour();
            // Sized from the page's current size at 60% each way. For example, a page 600 wide and
            // 1000 high gives a view request of 360 wide and 600 high.
            sourcesCfgView.HeightRequest = this.Height * 0.6;
            sourcesCfgView.WidthRequest = this.Width * 0.6;

            //Show sources configuration popup
            popupLayout.ShowPopup(sourcesCfgView);
        }
        #endregion

        #region Image Hanlding
        /// <summary>
        /// Builds a tappable image, which is both returned and written to the out parameter. The
        /// gesture's own event arguments are dropped and the stored tapHandlerArgs is passed
        /// instead, so each icon reports the room and channel it was created for.
        /// </summary>
        private Image CreateSourceIcon(
            string imageFile,
            double height,
            double width,
            Action<object, object> tapHandler,
            object tapHandlerArgs,
            out Image icon)
        {
            icon = new Xamarin.Forms.Image { Source = imageFile, HeightRequest = height, WidthRequest = width };

            TapGestureRecognizer sourceSelectTapped = new TapGestureRecognizer();
            sourceSelectTapped.Tapped += (sender, e) =>
            {
                tapHandler(sender, tapHandlerArgs);
            };
            icon.GestureRecognizers.Add(sourceSelectTapped);

            return icon;
        }

        /// <summary>
        /// Maps a source type and highlight state to an image resource name. Types with no case,
        /// including the error type, fall to the default branch and yield an empty string.
        /// </summary>
        private static string GetIconImageFile(MraDevice.AudioControl.MraAudioSourceType sourceType, bool selected)
        {
            string imageFile = string.Empty;

            switch (sourceType)
            {
                case MraDevice.AudioControl.MraAudioSourceType.MraConfigSourceTypeIpod:
                    if (selected)
                    {
                        imageFile = "dock_selected.png";
                    }
                    else
                    {
                        imageFile = "dock_notselected.png";
                    }
                    break;
                case MraDevice.AudioControl.MraAudioSourceType.MraConfigSourceTypeCd:
                    if (selected)
                    {
                        imageFile = "cd_selected.png";
                    }
                    else
                    {
                        imageFile = "cd_notselected.png";
                    }
                    break;
                case MraDevice.AudioControl.MraAudioSourceType.MraConfigSourceTypeSky:
                    if (selected)
                    {
                        imageFile = "tv_selected.png";
                    }
                    else
                    {
                        imageFile = "tv_notselected.png";
                    }
                    break;
                case MraDevice.AudioControl.MraAudioSourceType.MraConfigSourceTypeRadio:
                    if (selected)
                    {
                        imageFile = "radio_selected.png";
                    }
                    else
                    {
                        imageFile = "radio_notselected.png";
                    }
                    break;
                case MraDevice.AudioControl.MraAudioSourceType.MraConfigSourceTypeDvd:
                    if (selected)
                    {
                        imageFile = "dvd_selected.png";
                    }
                    else
                    {
                        imageFile = "dvd_notselected.png";
                    }
                    break;
                case MraDevice.AudioControl.MraAudioSourceType.MraConfigSourceTypeAux:
                    if (selected)
                    {
                        imageFile = "aux_selected.png";
                    }
                    else
                    {
                        imageFile = "aux_notselected.png";
                    }
                    break;
                case MraDevice.AudioControl.MraAudioSourceType.MraConfigSourceTypeWiFi:
                    if (selected)
                    {
                        imageFile = "AirPlay_selected.png";
                    }
                    else
                    {
                        imageFile = "AirPlay_notselected.png";
                    }
                    break;
                case MraDevice.AudioControl.MraAudioSourceType.MraConfigSourceTypeBluetooth:
                    if (selected)
                    {
                        imageFile = "bluetooth_selected.png";
                    }
                    else
                    {
                        imageFile = "bluetooth_notselected.png";
                    }
                    break;
                default:
                    break;
            }

            return imageFile;
        }
        #endregion

        #region Touch Handling
        /// <summary>
        /// NOTE: The tap handler is called when the source selection image or when one
        /// of the icons associated with the source specific page is pressed. We need to
        /// check which to see which page is on the top of the stack.
        /// </summary>
        private struct RoomSourceSelectTapHandlerArgs
        {
            /// <summary>
            /// Room and channel are both 1-based, matching the device calls. The struct is boxed to
            /// object when handed to CreateSourceIcon and unboxed again in
            /// SourceSelectIconTapHandler.
            /// </summary>
            public byte room;
            public byte audioInputChannel;
        }
        private void SourceSelectIconTapHandler(object sender, object tapHandlerArgs)
        {
            // Held until the selection below completes; a Mutex must be released on the thread
            // that acquired it.
            m_tapHandlerMutex.WaitOne();

            // Acts only when the navigation stack holds exactly two pages. Once SelectRoomSource
            // has pushed a source-specific page the stack is deeper, and taps on this page's icons
            // are ignored until that page is popped.
            if (this.Navigation.NavigationStack.Count == 2)
            {
                // CreateSourceIcon is only called from AddSourceIcon, which always passes this
                // struct, so the unboxing cast matches.
                RoomSourceSelectTapHandlerArgs selectArgs = (RoomSourceSelectTapHandlerArgs)tapHandlerArgs;
                this.SelectRoomSource(selectArgs.room, selectArgs.audioInputChannel);
            }

            m_tapHandlerMutex.ReleaseMutex();
        }

        /// <summary>
        /// This lookup and the two that follow take a 1-based room number and return null outside 1
        /// to AudioMaxRooms. SelectRoomSource hands their results to the source-specific pages it
        /// opens.
        /// </summary>
        private Image GetMuteImage(byte room)
        {
            Image muteImg = null;
            if (room >= 1 && room <= MraDevice.AudioMaxRooms)
            {
                muteImg = m_roomGuiInfo[room - 1].MuteVolumePowerControl.MuteImage;
            }
            return muteImg;
        }

        private Slider GetVolumeSlider(byte room)
        {
            Slider volSlider = null;
            if (room >= 1 && room <= MraDevice.AudioMaxRooms)
            {
                volSlider = m_roomGuiInfo[room - 1].MuteVolumePowerControl.VolumeSlider;
            }
            return volSlider;
        }

        private Image GetPowerImage(byte room)
        {
            Image powerImg = null;
            if (room >= 1 && room <= MraDevice.AudioMaxRooms)
            {
                powerImg = m_roomGuiInfo[room - 1].MuteVolumePowerControl.PowerImage;
            }
            return powerImg;
        }

        /// <summary>
        /// Handles a tap on input newAudioInputChannel in room. The room must be within the
        /// device's room count, and channel 0 is ignored. Tapping the input that is already current
        /// opens its source page, while tapping any other input switches the room to that input.
        /// </summary>
        private void SelectRoomSource(byte room, byte newAudioInputChannel)
        {
            if (room >= 1 && room <= this.m_mraDevice.AudioNumRooms)
            {
                if (newAudioInputChannel > 0)
                {
                    // Read from the device rather than from RoomGuiInfo, and captured before
                    // AudioSetRoomSource below changes the room's input.
                    byte oldAudioInputChannel = this.m_mraDevice.Audio.GetRoomInfo(room).CurrentAudioInputChannel;

                    //Is the a source specific page already being edited.
                    if (newAudioInputChannel == oldAudioInputChannel)
                    {
                        // Radio, Ipod, Bluetooth and Sky inputs have their own pages; CD and every
                        // other type leave the switch without navigating.
                        MraDevice.AudioControl.MraAudioSourceType mraSourceType = this.m_mraDevice.Audio.AudioGetSourceType(newAudioInputChannel);
                        switch (mraSourceType)
                        {
                            case MraDevice.AudioControl.MraAudioSourceType.MraConfigSourceTypeCd:
                                break;
                            case MraDevice.AudioControl.MraAudioSourceType.MraConfigSourceTypeRadio:
                                {
                                    AudioRadioPage audioRadioPage = new AudioRadioPage(
                                        this.m_mraDevice,
                                        room,
                                        this.GetMuteImage(room),
                                        this.GetVolumeSlider(room),
                                        this.GetPowerImage(room));
                                    // PushAsync is not awaited. The push deepens the navigation
                                    // stack, which makes SourceSelectIconTapHandler ignore further
                                    // taps on this page while the pushed page is shown.
                                    this.Navigation.PushAsync(audioRadioPage);
                                }
                                break;
                            case MraDevice.AudioControl.MraAudioSourceType.MraConfigSourceTypeIpod:
                            case MraDevice.AudioControl.MraAudioSourceType.MraConfigSourceTypeBluetooth:
                                {
                                    // Ipod and Bluetooth inputs share the dock page.
                                    AudioDockPage audioDockPage = new AudioDockPage(
                                        this.m_mraDevice,
                                        room,
                                        this.GetMuteImage(room),
                                        this.GetVolumeSlider(room),
                                        this.GetPowerImage(room));
                                    this.Navigation.PushAsync(audioDockPage);
                                }
                                break;
                            case MraDevice.AudioControl.MraAudioSourceType.MraConfigSourceTypeSky:
                                {
                                    AudioSkyRemotePage audioSkyPage = new AudioSkyRemotePage(
                                        this.m_mraDevice,
                                        room,
                                        this.GetMuteImage(room),
                                        this.GetVolumeSlider(room),
                                        this.GetPowerImage(room));
                                    this.Navigation.PushAsync(audioSkyPage);
                                }
                                break;
                            default:
                                break;
                        }
                        // Leaves without changing the room's source or any icon.
                        return;
                    }
                    else
                    {
                        // Looked up before the old channel is checked, but only used when that
                        // channel is non-zero.
                        MraDevice.AudioControl.MraAudioSourceType oldMraSourceType = this.m_mraDevice.Audio.AudioGetSourceType(oldAudioInputChannel);

                        // First remove currently selected input source
                        // Change the source icon on the display to reflect the
                        // new source selected for the room.
                        if (oldAudioInputChannel > 0)
                        {
                            // Room and channel are both 1-based, so both are shifted to index the
                            // array. AddSourceIcon stores each icon it adds; an input that is not
                            // used or is filtered has none, so the entry is checked before use.
                            Image oldIcon = this.m_sourceIcons[room-1, oldAudioInputChannel-1];
                            if (oldIcon != null)
                            {
                                oldIcon.Source = AudioPage.GetIconImageFile(oldMraSourceType, false);
                            }
                        }

                        // Example: room 2 is on input 3 and input 5 is tapped. Icon [1,2] is set
                        // to its not-selected image above, the device switches room 2 to input 5
                        // here, and icon [1,4] gets its selected image below.
                        this.m_mraDevice.Audio.AudioSetRoomSource(room, newAudioInputChannel);

                        // Second highlight the new source icon for the room.
                        MraDevice.AudioControl.MraAudioSourceType newMraSourceType = this.m_mraDevice.Audio.AudioGetSourceType(newAudioInputChannel);
                        Image newIcon = this.m_sourceIcons[room-1, newAudioInputChannel-1];
                        if (newIcon != null)
                        {
                            newIcon.Source = AudioPage.GetIconImageFile(newMraSourceType, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds a room's row of source icons from the device's RoomInfo. Inputs run from 1 to
        /// AudioNumInputs while AudioInputFiltered is 0-based, hence r - 1; filtered inputs get no
        /// icon.
        /// </summary>
        private void SetInputSourceIcons(RoomGuiInfo roomGuiInfo, MraDevice.AudioControl.RoomInfo roomInfo)
        {
            roomGuiInfo.CurrentAudioInputChannel = roomInfo.CurrentAudioInputChannel;

            // The clear is posted to the main thread before any of the icon additions that
            // AddSourceIcon posts, so the row is emptied ahead of being refilled.
            Device.BeginInvokeOnMainThread(() =>
                {
                    roomGuiInfo.RoomStackLayout.Children.Clear();
                });

            for (byte r = 1; r <= this.m_mraDevice.AudioNumInputs; r++)
            {
                if (!roomInfo.AudioInputFiltered[r - 1])
                {
                    AddSourceIcon(roomGuiInfo.RoomStackLayout, roomInfo, r);
                }
            }
        }
            
        /// <summary>
        /// Creates and shows the icon for one input, skipping inputs whose source type reports an
        /// error. The selected image is used when the input is the room's current one, and the
        /// not-selected image otherwise.
        /// </summary>
        private void AddSourceIcon(StackLayout stackLayout, MraDevice.AudioControl.RoomInfo roomInfo, byte audioInputChannel)
        {
            MraDevice.AudioControl.MraAudioSourceType mraSourceType = this.m_mraDevice.Audio.AudioGetSourceType(audioInputChannel);
            if (mraSourceType != MraDevice.AudioControl.MraAudioSourceType.MraConfigSourceTypeError)
            {
                // Built as a struct outside the lambdas, so each icon captures its own copy of the
                // room and channel values.
                RoomSourceSelectTapHandlerArgs arg = new RoomSourceSelectTapHandlerArgs
                {
                    room = roomInfo.RoomNumber,
                    audioInputChannel = audioInputChannel
                };

                if (audioInputChannel == roomInfo.CurrentAudioInputChannel)
                {
                    // Creating, storing and adding the icon all happen on the main thread because
                    // they touch the live layout; the stored icon is the one SelectRoomSource
                    // later restyles.
                    Device.BeginInvokeOnMainThread(() =>
                        {
                            // Add room image icon
                            Image roomSourceIcon;
                            CreateSourceIcon(
                                GetIconImageFile(mraSourceType, true),
                                30,
                                120,
                                SourceSelectIconTapHandler,
                                arg,
                                out roomSourceIcon);
                            this.m_sourceIcons[roomInfo.RoomNumber - 1, audioInputChannel - 1] = roomSourceIcon;
                            stackLayout.Children.Add(roomSourceIcon);
                        });
                }
                else
                {
                    Device.BeginInvokeOnMainThread(() =>
                        {
                            // Add room image icon
                            Image roomSourceIcon;
                            CreateSourceIcon(
                                GetIconImageFile(mraSourceType, false),
                                30,
                                120,
                                SourceSelectIconTapHandler,
                                arg,
                                out roomSourceIcon);
                            this.m_sourceIcons[roomInfo.RoomNumber - 1, audioInputChannel - 1] = roomSourceIcon;
                            stackLayout.Children.Add(roomSourceIcon);
                        });
                }
            }
        }
        #endregion

        #region Room GUI and Commands
        /// <summary>
        /// The XAML tap and change handlers below map each room panel to its 1-based room number
        /// and to m_roomGuiInfo index room - 1.
        /// </summary>
        private void OnRoom1NameTapped(object sender, EventArgs e)
        {
            EditRoomName(1);
        }

        private void OnRoom1FilterTapped(object sender, EventArgs e)
        {
            FilterRoomSources(1);
        }

        private void OnRoom1ToneTapped(object sender, EventArgs e)
        {
            ShowToneSettings(1);
        }

        private void OnRoom1MuteTapped(object sender, EventArgs e)
        {
            this.m_roomGuiInfo[0].MuteVolumePowerControl.HandleMuteImageTapped();
        }

        private void OnRoom1VolumeChanged(object sender, EventArgs e)
        {
            this.m_roomGuiInfo[0].MuteVolumePowerControl.HandleVolumeSliderChanged();
        }

        private void OnRoom1PowerTapped(object sender, EventArgs e)
        {
            this.m_roomGuiInfo[0].MuteVolumePowerControl.HandlePowerImageTapped();
        }

        private void OnRoom2NameTapped(object sender, EventArgs e)
        {
            EditRoomName(2);
        }

        private void OnRoom2FilterTapped(object sender, EventArgs e)
        {
            FilterRoomSources(2);
        }

        private void OnRoom2ToneTapped(object sender, EventArgs e)
        {
            ShowToneSettings(2);
        }

        private void OnRoom2MuteTapped(object sender, EventArgs e)
        {
            this.m_roomGuiInfo[1].MuteVolumePowerControl.HandleMuteImageTapped();
        }

        private void OnRoom2VolumeChanged(object sender, EventArgs e)
        {
            this.m_roomGuiInfo[1].MuteVolumePowerControl.HandleVolumeSliderChanged();
        }

        private void OnRoom2PowerTapped(object sender, EventArgs e)
        {
            this.m_roomGuiInfo[1].MuteVolumePowerControl.HandlePowerImageTapped();
        }

        private void OnRoom3NameTapped(object sender, EventArgs e)
        {
            EditRoomName(3);
        }

        private void OnRoom3FilterTapped(object sender, EventArgs e)
        {
            FilterRoomSources(3);
        }

        private void OnRoom3ToneTapped(object sender, EventArgs e)
        {
            ShowToneSettings(3);
        }

        private void OnRoom3MuteTapped(object sender, EventArgs e)
        {
            this.m_roomGuiInfo[2].MuteVolumePowerControl.HandleMuteImageTapped();
        }

        private void OnRoom3VolumeChanged(object sender, EventArgs e)
        {
            this.m_roomGuiInfo[2].MuteVolumePowerControl.HandleVolumeSliderChanged();
        }

        private void OnRoom3PowerTapped(object sender, EventArgs e)
        {
            this.m_roomGuiInfo[2].MuteVolumePowerControl.HandlePowerImageTapped();
        }

        private void OnRoom4NameTapped(object sender, EventArgs e)
        {
            EditRoomName(4);
        }

        private void OnRoom4FilterTapped(object sender, EventArgs e)
        {
            FilterRoomSources(4);
        }

        private void OnRoom4ToneTapped(object sender, EventArgs e)
        {
            ShowToneSettings(4);
        }

        private void OnRoom4MuteTapped(object sender, EventArgs e)
        {
            this.m_roomGuiInfo[3].MuteVolumePowerControl.HandleMuteImageTapped();
        }

        private void OnRoom4VolumeChanged(object sender, EventArgs e)
        {
            this.m_roomGuiInfo[3].MuteVolumePowerControl.HandleVolumeSliderChanged();
        }

        private void OnRoom4PowerTapped(object sender, EventArgs e)
        {
            this.m_roomGuiInfo[3].MuteVolumePowerControl.HandlePowerImageTapped();
        }

        /// <summary>
        /// Redraws one room, range-checked against AudioMaxRooms. The icon row is rebuilt first;
        /// then the name, frame visibility and control state are set on the main thread. Frames are
        /// only made visible here, so a room that is never refreshed keeps its existing visibility.
        /// </summary>
        private void RefreshRoom(byte room)
        {
            if (room >= 1 && room <= MraDevice.AudioMaxRooms)
            {
                RoomGuiInfo roomGuiInfo = this.m_roomGuiInfo[room - 1];

                MraDevice.AudioControl.RoomInfo roomInfo = this.m_mraDevice.Audio.GetRoomInfo(room);

                this.SetInputSourceIcons(roomGuiInfo, roomInfo);

                Device.BeginInvokeOnMainThread(() =>
                    {
                        // roomInfo is captured by the lambda, so the name shown is read when the
                        // posted action runs.
                        roomGuiInfo.RoomName.Text = roomInfo.RoomName;
                        roomGuiInfo.RoomFrame.IsVisible = true;
                        roomGuiInfo.MuteVolumePowerControl.RefreshControls();
                    });
            }
        }

        /// <summary>
        /// Refreshes rooms 1 to AudioNumRooms only. It is also reached through UpdateAudioPage and
        /// after a room rename.
        /// </summary>
        public void RefreshAllRooms()
        {
            for (byte r = 1; r <= this.m_mraDevice.AudioNumRooms; r++)
            {
                this.RefreshRoom(r);
            }
        }

        /// <summary>
        /// Opens a text editor on the room's current name and passes the RoomInfo along, so
        /// SetRoomName gets it back as callbackFnArg.
        /// </summary>
        private void EditRoomName(byte room)
        {
            MraDevice.AudioControl.RoomInfo roomInfo = this.m_mraDevice.Audio.GetRoomInfo(room);
            EditableTextView.EditText(
                this,
                "Room Name",
                roomInfo.RoomName,
                SetRoomName,
                roomInfo);
        }

        /// <summary>
        /// Callback from EditableTextView, which ignores any argument that is not a RoomInfo. The
        /// new name is written to the device, saved with SaveConfigToMRA, and then every room is
        /// redrawn.
        /// </summary>
        private void SetRoomName(object callbackFnArg, string newText)
        {
            MraDevice.AudioControl.RoomInfo roomInfo = callbackFnArg as MraDevice.AudioControl.RoomInfo;
            if (roomInfo != null)
            {
                this.m_mraDevice.Audio.AudioSetRoomName(roomInfo.RoomNumber, newText);
                this.m_mraDevice.Audio.SaveConfigToMRA();
                this.RefreshAllRooms();
            }
        }

        /// <summary>
        /// Opens the input filter popup for one room at 60% of the page's height and width.
        /// </summary>
        private void FilterRoomSources(byte room)
        {
            PopupLayout popupLayout = this.Content as PopupLayout;

            AudioFilterRoomSourcesView audioFilterRoomSourceView = new AudioFilterRoomSourcesView(
                this.m_mraDevice,
                room,
                popupLayout,
                this);

            audioFilterRoomSourceView.HorizontalOptions = LayoutOptions.Center;
            audioFilterRoomSourceView.VerticalOptions = LayoutOptions.Start;

            audioFilterRoomSourceView.BackgroundColor = Skinning.GetLightGreyBackgroundColour();
            audioFilterRoomSourceView.HeightRequest = this.Height * 0.6;
            audioFilterRoomSourceView.WidthRequest = this.Width * 0.6;

            //Show room source filter popup
            popupLayout.ShowPopup(audioFilterRoomSourceView);
        }

        /// <summary>
        /// Opens the tone popup for one room. It is wider than the other popups, at 80% of the page
        /// width against 60% of its height.
        /// </summary>
        private void ShowToneSettings(byte room)
        {
            PopupLayout popupLayout = this.Content as PopupLayout;

            AudioToneControlView toneControlView = new AudioToneControlView(
                this.m_mraDevice,
                room,
                popupLayout,
                this);

            toneControlView.HorizontalOptions = LayoutOptions.Center;
            toneControlView.VerticalOptions = LayoutOptions.Start;

            toneControlView.BackgroundColor = Skinning.GetLightGreyBackgroundColour();
            toneControlView.HeightRequest = this.Height * 0.6;
            toneControlView.WidthRequest = this.Width * 0.8;

            //Show tone settings popup
            popupLayout.ShowPopup(toneControlView);
        }
        #endregion
    }
}
