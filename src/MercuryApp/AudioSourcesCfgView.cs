using System.Linq;
using Xamarin.Forms;

namespace MercuryApp
{
    public partial class AudioSourcesCfgView : ContentView
    {
        private MraDevice m_mraDevice;
        XLabs.Forms.Controls.PopupLayout m_popupLayout;
		private AudioPage m_audioPage;

        public AudioSourcesCfgView(MraDevice mraDevice, XLabs.Forms.Controls.PopupLayout popupLayout, AudioPage audioPage)
        {
            m_mraDevice = mraDevice;
            m_popupLayout = popupLayout;
			m_audioPage = audioPage;

            InitializeComponent();
			OuterMainFrame.BackgroundColor = Skinning.GetTextColour();
			InnerMainFrame.BackgroundColor = Skinning.GetLightGreyBackgroundColour();
			headingText.TextColor = Skinning.GetTextColour();

            // Select the current source type in each input's Picker
			SelectSpecifiedSource(1, Label_AudioInputSource1, Picker_AudioInputSource1);
			SelectSpecifiedSource(2, Label_AudioInputSource2, Picker_AudioInputSource2);
			SelectSpecifiedSource(3, Label_AudioInputSource3, Picker_AudioInputSource3);
			SelectSpecifiedSource(4, Label_AudioInputSource4, Picker_AudioInputSource4);
        }

		/// <summary>
		/// The label and picker stay hidden unless the device has at least this many inputs, so
		/// with 2 inputs only inputs 1 and 2 are shown.
		/// </summary>
		private void SelectSpecifiedSource(byte channel, Label pickerLabel, Picker picker)
		{
			if (m_mraDevice.AudioNumInputs >= channel)
			{
				// Work out which source is currently chosen
				string sourceName = MraDevice.AudioControl.GetMraAudioSourceTypeName(m_mraDevice.Audio.AudioGetSourceType(channel));

				// Find the index for this name
				int index = 0;
				for (int lp = 0; lp < picker.Items.Count; lp++)
				{
					if (sourceName == picker.Items[lp])
					{
						index = lp;
						break;
					}
				}
				
				pickerLabel.TextColor = Skinning.GetTextColour();
				pickerLabel.FontSize = Skinning.GetLargeFontSize();
				pickerLabel.IsVisible = true;
				picker.SelectedIndex = index;
				picker.IsVisible = true;
			}
		}

		/// <summary>
		/// Sources are applied first, then the config is saved to the device, then the audio page
		/// is refreshed, so the refresh reflects the saved choices.
		/// </summary>
		void OnOkButton(object sender, System.EventArgs e)
		{
			// Update the passed in Audio object with the details of the choices made
			UpdateSelectedSource(1, Picker_AudioInputSource1);
			UpdateSelectedSource(2, Picker_AudioInputSource2);
			UpdateSelectedSource(3, Picker_AudioInputSource3);
			UpdateSelectedSource(4, Picker_AudioInputSource4);
			
			// Write the chosen configuration to the MRA
			m_mraDevice.Audio.SaveConfigToMRA();

			// Refresh the main AUDIO page screen
			m_audioPage.RefreshAllRooms();

			// Dismiss this popup window.
			m_popupLayout.DismissPopup();
		}

		/// <summary>
		/// Out-of-range or unselected (-1) indices leave the input unchanged; hidden pickers for
		/// missing inputs are still passed through here.
		/// </summary>
		private void UpdateSelectedSource(byte channel, Picker picker)
		{
			int selectedIndex = picker.SelectedIndex;

			if ((selectedIndex >= 0) && (selectedIndex < picker.Items.Count))
			{
				MraDevice.AudioControl.MraAudioSourceType sourceType = MraDevice.AudioControl.GetMraAudioSourceType(picker.Items[selectedIndex]);
				m_mraDevice.Audio.AudioSetSourceType(channel, sourceType);
			}
		}
    }
}
