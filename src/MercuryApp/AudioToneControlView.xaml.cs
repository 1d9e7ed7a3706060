using System;
using Xamarin.Forms;
using XLabs.Forms.Controls;

namespace MercuryApp
{
    public partial class AudioToneControlView : ContentView
    {
        //******************************************CONSTRUCTOR********************************
        public AudioToneControlView (MraDevice mraDevice, byte room, PopupLayout popupLayout, AudioPage audioPage)
        {
            // Fields are assigned before InitializeComponent and the slider setup below, so slider
            // handlers that run during construction already have a device and room to use.
            m_mraDevice = mraDevice;
            m_room = room;
            m_popupLayout = popupLayout;
            m_audioPage = audioPage;

           InitializeComponent();
            
			OuterMainFrame.BackgroundColor = Skinning.GetTextColour();
            InnerMainFrame.BackgroundColor = Skinning.GetLightGreyBackgroundColour();

			headingText.TextColor = Skinning.GetTextColour();
            labelVolume.TextColor = Skinning.GetTextColour();
            labelBalance.TextColor = Skinning.GetTextColour();
            labelTreble.TextColor = Skinning.GetTextColour();
            labelBass.TextColor = Skinning.GetTextColour();
            labelInputGain.TextColor = Skinning.GetTextColour();

            // Setting each slider's Value here can raise its ValueChanged handler, which sends the
            // same value straight back to the device for this room.
            MraDevice.AudioControl.RoomInfo roomInfo = m_mraDevice.Audio.GetRoomInfo(m_room);
            // Slider Maximum is 255 in the XAML, so every stored byte fits the slider range.
            volumeSlider.Value = roomInfo.Volume;
            balanceSlider.Value = roomInfo.Balance;
            trebleSlider.Value = roomInfo.Treble;
            bassSlider.Value = roomInfo.Bass;
            inputGainSlider.Value = roomInfo.InputGain;
        }

        //************************************* Trigger Handlers ********************************

        //Event handlers for all slider controls

        public void OnVolumeSliderChanged(object sender, EventArgs e)
        {
            //if user changes this slider , update the audio state
            byte v = (byte)volumeSlider.Value;
            m_mraDevice.Audio.AudioSetVolume(m_room, v);
        }

        public void OnBalanceSliderChanged(object sender, EventArgs e)
        {
            //if user changes this slider , update the audio state
            byte v = (byte)balanceSlider.Value;
            m_mraDevice.Audio.AudioSetBalance(m_room, v);
        }

        public void OnTrebleSliderChanged(object sender, EventArgs e)
        {
            //if user changes this slider , update the audio state
            byte v = (byte)(trebleSlider.Value);
            m_mraDevice.Audio.AudioSetTreble(m_room, v);
        }

       public void OnBassSliderChanged(object sender, EventArgs e)
        {
            //if user changes this slider , update the audio state
            byte v = (byte)(bassSlider.Value);
            m_mraDevice.Audio.AudioSetBass(m_room, v);
        }

        public void OnInputGainSliderChanged(object sender, EventArgs e)
        {
            //if user changes this slider , update the audio state
            byte v = (byte)(inputGainSlider.Value);
            m_mraDevice.Audio.AudioSetInputGain(m_room, v);
        }

        //************************************* Private Functions ********************************

        //"Ok" 
        void OnOkButton(object sender, EventArgs e)
        {
            //When the user clicks Ok, refresh all rooms to the the selected room settings 
            //will make each room with the same channel bahave the same
            m_audioPage.RefreshAllRooms();
            m_popupLayout.DismissPopup();
        }

        //******************************************Member Variables ********************************
        MraDevice m_mraDevice;
        byte m_room;
        PopupLayout m_popupLayout;
        AudioPage m_audioPage;
    }
}
