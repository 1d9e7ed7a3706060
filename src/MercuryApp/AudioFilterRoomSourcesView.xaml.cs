/*
 * A popup panel that lets the user choose which of a room's four audio inputs stay available,
 * where a switch that is on means the input is not filtered. The constructor first labels each
 * switch with its input's source type. It then loads the room's filter flags from the device. Next
 * it forces the room's current input on and locked, and finally forces any input whose source type
 * is the error value off and locked. Because that last step runs after the current-input step, an
 * error input ends up off even when it is the current one. The OK handler writes the inverted
 * switch states back, saves them, refreshes the audio page and closes the popup.
 */
using System;
using Xamarin.Forms;
using XLabs.Forms.Controls;

namespace MercuryApp
{
    public partial class AudioFilterRoomSourcesView : ContentView
    {
        private MraDevice m_mraDevice;
        /// <summary>
        /// Room number used for every GetRoomInfo and SetRoomInfo call on the device.
        /// </summary>
        private byte m_room;
        /// <summary>
        /// Popup that hosts this view, closed by the OK handler.
        /// </summary>
        PopupLayout m_popupLayout;
        AudioPage m_audioPage;

        public AudioFilterRoomSourcesView(MraDevice mraDevice, byte room, PopupLayout popupLayout, AudioPage audioPage)
        {
            m_mraDevice = mraDevice;
            m_room = room;
            m_popupLayout = popupLayout;
            m_audioPage = audioPage;

            // The named switches and labels exist only after this call, so every later line
            // depends on it running first.
            InitializeComponent();
            SetSourceNames();
            OuterMainFrame.BackgroundColor = Skinning.GetTextColour();
            InnerMainFrame.BackgroundColor = Skinning.GetLightGreyBackgroundColour();
            headingText.TextColor = Skinning.GetTextColour();
            labelAudioInput1.TextColor = Skinning.GetTextColour();
            labelAudioInput2.TextColor = Skinning.GetTextColour();
            labelAudioInput3.TextColor = Skinning.GetTextColour();
            labelAudioInput4.TextColor = Skinning.GetTextColour();

            // Switch n shows the inverse of AudioInputFiltered[n-1]. For example, a filtered input
            // 2 appears with its second switch off.
            MraDevice.AudioControl.RoomInfo inf = m_mraDevice.Audio.GetRoomInfo(m_room);
            switchAudioInput1.IsToggled = !inf.AudioInputFiltered[0];
            switchAudioInput2.IsToggled = !inf.AudioInputFiltered[1];
            switchAudioInput3.IsToggled = !inf.AudioInputFiltered[2];
            switchAudioInput4.IsToggled = !inf.AudioInputFiltered[3];
            // These two calls must come after the flags are loaded, or the loaded values would
            // overwrite their forced states.
            DisableSwitchForCurrentlySelectedSource();
            DisableNonExistentSources();
        }

        private void SetSourceNames()
        {
            // Source types are queried by 1-based input number, while AudioInputFiltered is
            // indexed from 0.
            labelAudioInput1.Text = MraDevice.AudioControl.GetMraAudioSourceTypeName(m_mraDevice.Audio.AudioGetSourceType(1));
            labelAudioInput2.Text = MraDevice.AudioControl.GetMraAudioSourceTypeName(m_mraDevice.Audio.AudioGetSourceType(2));
            labelAudioInput3.Text = MraDevice.AudioControl.GetMraAudioSourceTypeName(m_mraDevice.Audio.AudioGetSourceType(3));
            labelAudioInput4.Text = MraDevice.AudioControl.GetMraAudioSourceTypeName(m_mraDevice.Audio.AudioGetSourceType(4));
        }

        private void DisableSwitchForCurrentlySelectedSource()
        {
            // The channel is 1-based here. Any value outside 1 to 4, such as 0, leaves every
            // switch as loaded. With channel 3, the third switch is forced on and disabled, so the
            // input in use cannot be filtered out.
            switch (m_mraDevice.Audio.GetRoomInfo(m_room).CurrentAudioInputChannel)
            {
                default:
                    break;
                case 1:
                    switchAudioInput1.IsToggled = true;
                    switchAudioInput1.IsEnabled = false;
                    break;
                case 2:
                    switchAudioInput2.IsToggled = true;
                    switchAudioInput2.IsEnabled = false;
                    break;
                case 3:
                    switchAudioInput3.IsToggled = true;
                    switchAudioInput3.IsEnabled = false;
                    break;
                case 4:
                    switchAudioInput4.IsToggled = true;
                    switchAudioInput4.IsEnabled = false;
                    break;
            }
        }

        /// <summary>
        /// Because OK inverts the switch states, an input locked off here is saved as filtered.
        /// </summary>
        private void DisableNonExistentSources()
        {
            if (m_mraDevice.Audio.AudioGetSourceType(1) == MraDevice.AudioControl.MraAudioSourceType.MraConfigSourceTypeError)
            {
                switchAudioInput1.IsToggled = false;
                switchAudioInput1.IsEnabled = false;
            }
            if (m_mraDevice.Audio.AudioGetSourceType(2) == MraDevice.AudioControl.MraAudioSourceType.MraConfigSourceTypeError)
            {
                switchAudioInput2.IsToggled = false;
                switchAudioInput2.IsEnabled = false;
            }
            if (m_mraDevice.Audio.AudioGetSourceType(3) == MraDevice.AudioControl.MraAudioSourceType.MraConfigSourceTypeError)
            {
                switchAudioInput3.IsToggled = false;
                switchAudioInput3.IsEnabled = false;
            }
            if (m_mraDevice.Audio.AudioGetSourceType(4) == MraDevice.AudioControl.MraAudioSourceType.MraConfigSourceTypeError)
            {
                switchAudioInput4.IsToggled = false;
                switchAudioInput4.IsEnabled = false;
            }
        }


        void OnOkButton(object sender, EventArgs e)
        {
            // Room info is fetched again here, and only its four filter flags are overwritten
            // before it is saved.
            MraDevice.AudioControl.RoomInfo inf = m_mraDevice.Audio.GetRoomInfo(m_room);
            inf.AudioInputFiltered[0] = !switchAudioInput1.IsToggled;
            inf.AudioInputFiltered[1] = !switchAudioInput2.IsToggled;
            inf.AudioInputFiltered[2] = !switchAudioInput3.IsToggled;
            inf.AudioInputFiltered[3] = !switchAudioInput4.IsToggled;
            m_mraDevice.Audio.SetRoomInfo(m_room, inf);
            // The page's rooms are refreshed after the save so they reflect the new filters, and
            // only then is the popup dismissed.
            m_audioPage.RefreshAllRooms();

            m_popupLayout.DismissPopup();
        }

    }
}
