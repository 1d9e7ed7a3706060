/*
 * Builds a horizontal row with a mute icon, a 0–255 volume slider and a power icon for one room of
 * an MraDevice, and keeps the row in step with that room's info. Taps flip the room's muted or
 * powered-down flag and send it to the device. Slider changes send the slider value as the room
 * volume. Refresh methods redraw only what differs from the cached flags, and they also update
 * optional parent controls from the page behind a popup. UI writes are posted through
 * Device.BeginInvokeOnMainThread.
 */
using Xamarin.Forms;

namespace MercuryApp
{
    internal class MuteVolumePowerControl
    {
        private MraDevice m_mraDevice;
        /// <summary>
        /// Room number; the handlers and the single-control refreshes act only when it lies between
        /// 1 and m_mraDevice.AudioNumRooms.
        /// </summary>
        private byte m_room;

        // On iOS: the popup page contains an image view for mute, a volume slider, an image view for power on/off
        //  AND a MuteVolumePowerControl instance to control them
        // The page behind it contains an image view for mute and a volume slider that are controlled via the popup
        //  page, so it doesn't need a MuteVolumePowerControl instance and only has these parameters for the
        //  parent's mute image, volume slider and power image
        private Image m_parentMuteImage;
        private Slider m_parentVolumeSlider;
        private Image m_parentPowerImage;

        /// <summary>
        /// Last flag values shown on the images; both start false, which matches the initial
        /// speaker and power-on icons.
        /// </summary>
        private bool m_roomOutputMuted;
        private bool m_roomOutputPoweredDown;

        public Image MuteImage { get; }
        public Slider VolumeSlider { get; }
        public Image PowerImage { get; }

        /// <summary>
        /// Parent controls may be null; the new row is appended to stackLayout.
        /// </summary>
        public MuteVolumePowerControl(MraDevice mraDevice, byte room, StackLayout stackLayout, Image parentMuteImage = null, Slider parentVolumeSlider = null, Image parentPowerImage = null)
        {
            m_mraDevice = mraDevice;
            m_room = room;
            m_parentMuteImage = parentMuteImage;
            m_parentVolumeSlider = parentVolumeSlider;
            m_parentPowerImage = parentPowerImage;
            m_roomOutputMuted = false;
            m_roomOutputPoweredDown = false;

            MuteImage = new Image { Source = "SpeakerIcon.png", HeightRequest = 24d, WidthRequest = 24d };

            var muteImageTapGestureRecognizer = new TapGestureRecognizer();
            muteImageTapGestureRecognizer.Tapped += (sender, e) => HandleMuteImageTapped();
            MuteImage.GestureRecognizers.Add(muteImageTapGestureRecognizer);

            // This range fits the byte cast in HandleVolumeSliderChanged; for example, 127.6 is
            // sent as 127.
            VolumeSlider = new Slider { HorizontalOptions = LayoutOptions.FillAndExpand, Minimum = 0, Maximum = 255 };
            // Setting Value in RefreshVolumeSlider also raises this event, so a refresh that moves
            // the slider sends that volume back to the device.
            VolumeSlider.ValueChanged += (sender, e) => HandleVolumeSliderChanged();
           
            PowerImage = new Image {  Source = "PowerOnIcon.png", HeightRequest = 24d, WidthRequest = 24d };

            var powerImageTapGestureRecognizer = new TapGestureRecognizer();
            powerImageTapGestureRecognizer.Tapped += (sender, e) => HandlePowerImageTapped();
            PowerImage.GestureRecognizers.Add(powerImageTapGestureRecognizer);

            var stack = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand };
            stack.Children.Add(MuteImage);
            stack.Children.Add(VolumeSlider);
            stack.Children.Add(PowerImage);
            stackLayout.Children.Add(stack);
        }

        /// <summary>
        /// Pulls the mute state, the volume and the power state from the device into every control
        /// this instance knows of.
        /// </summary>
        public void RefreshControls()
        {
            RefreshMuteImages();
            RefreshVolumeSliders();
            RefreshPowerImages();
        }

        /// <summary>
        /// Sets the icon from the room's current flag without looking at the cache; if the room is
        /// out of range, the image is left as it is.
        /// </summary>
        private void RefreshMuteImage(Image muteImage)
        {
            if (m_room > 0 && m_room <= m_mraDevice.AudioNumRooms)
            {
                var roomInfo = m_mraDevice.Audio.GetRoomInfo(m_room);
                if (roomInfo.RoomOutputMuted)
                    Device.BeginInvokeOnMainThread(() => { muteImage.Source = "SpeakerMuteIcon"; });
                else
                    Device.BeginInvokeOnMainThread(() => { muteImage.Source = "SpeakerIcon"; });
            }
        }

        public void RefreshMuteImages()
        {
            var roomInfo = m_mraDevice.Audio.GetRoomInfo(m_room);

            // Images are redrawn only on a change. For example, with the cache false and the
            // device true, both icons switch to the mute icon and the cache becomes true.
            if (m_roomOutputMuted != roomInfo.RoomOutputMuted)
            {
                RefreshMuteImage(MuteImage);
                if (m_parentMuteImage != null)
                    RefreshMuteImage(m_parentMuteImage);

                m_roomOutputMuted = roomInfo.RoomOutputMuted;
            }
        }

        public void HandleMuteImageTapped()
        {
            if (m_room > 0 && m_room <= m_mraDevice.AudioNumRooms)
            {
                var roomInfo = m_mraDevice.Audio.GetRoomInfo(m_room);
                // The new value is the inverse of the room's current flag, and it is sent before
                // the images are refreshed.
                roomInfo.RoomOutputMuted = !roomInfo.RoomOutputMuted;
                m_mraDevice.Audio.AudioSetRoomOutputMuted(m_room, roomInfo.RoomOutputMuted);
                RefreshMuteImages();
                // When the room is both unmuted and powered on, the slider's value is resent, so
                // the room plays at the level shown.
                if (roomInfo.RoomOutputMuted == false && roomInfo.RoomOutputPoweredDown == false)
                    HandleVolumeSliderChanged();
            }
        }

        private void RefreshVolumeSlider(Slider volumeSlider)
        {
            if (m_room > 0 && m_room <= m_mraDevice.AudioNumRooms)
            {
                var roomInfo = m_mraDevice.Audio.GetRoomInfo(m_room);
                // The slider follows the device only while the room is audible; while muted or
                // powered down it keeps its last position. The byte-truncated value is compared,
                // so 100.4 and 100 count as equal.
                if (roomInfo.RoomOutputMuted == false && roomInfo.RoomOutputPoweredDown == false && (byte)volumeSlider.Value != roomInfo.Volume)
                    Device.BeginInvokeOnMainThread(() => { volumeSlider.Value = roomInfo.Volume; });
            }
        }

        public void RefreshVolumeSliders()
        {
            RefreshVolumeSlider(VolumeSlider);
            if (m_parentVolumeSlider != null)
                RefreshVolumeSlider(m_parentVolumeSlider);
        }

        public void HandleVolumeSliderChanged()
        {
            // The slider is read and the volume is sent from a posted main-thread action rather
            // than inline.
            Device.BeginInvokeOnMainThread(() =>
            {
                byte volume = (byte)VolumeSlider.Value;
                m_mraDevice.Audio.AudioSetVolume(m_room, volume);
            });
            RefreshVolumeSliders();
        }

        private void RefreshPowerImage(Image powerImage)
        {
            if (m_room > 0 && m_room <= m_mraDevice.AudioNumRooms)
            {
                var roomInfo = m_mraDevice.Audio.GetRoomInfo(m_room);
                if (roomInfo.RoomOutputPoweredDown)
                    Device.BeginInvokeOnMainThread(() => { powerImage.Source = "PowerOffIcon"; });
                else
                    Device.BeginInvokeOnMainThread(() => { powerImage.Source = "PowerOnIcon"; });
            }
        }

        public void RefreshPowerImages()
        {
            var roomInfo = m_mraDevice.Audio.GetRoomInfo(m_room);

            // Same change-only rule as RefreshMuteImages, applied to the powered-down flag.
            if (m_roomOutputPoweredDown != roomInfo.RoomOutputPoweredDown)
            {
                RefreshPowerImage(PowerImage);
                if (m_parentPowerImage != null)
                    RefreshPowerImage(m_parentPowerImage);

                m_roomOutputPoweredDown = roomInfo.RoomOutputPoweredDown;
            }
        }

        public void HandlePowerImageTapped()
        {
            if (m_room > 0 && m_room <= m_mraDevice.AudioNumRooms)
            {
                var roomInfo = m_mraDevice.Audio.GetRoomInfo(m_room);
                roomInfo.RoomOutputPoweredDown = !roomInfo.RoomOutputPoweredDown;
                m_mraDevice.Audio.AudioSetRoomOutputPoweredDown(m_room, roomInfo.RoomOutputPoweredDown);
                RefreshPowerImages();
                // Powering on a room that is not muted resends the slider's volume.
                if (roomInfo.RoomOutputMuted == false && roomInfo.RoomOutputPoweredDown == false)
                    HandleVolumeSliderChanged();
            }
        }
    }
}
