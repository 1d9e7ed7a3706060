/*
 * Shows the radio screen for one room of a device: DAB/FM mode buttons, an FM frequency label, DAB
 * id and text labels, a scan or Local/DX button, previous/next station buttons and six preset
 * buttons, each press being passed to the device's Audio object. The constructor builds the shared
 * mute/volume/power control, stores this page as the static instance, lays out the mode-dependent
 * controls and then asks the device for metadata and a display update. The public Set* methods
 * post their text to the main thread, so they can be called from any thread. A long press on a
 * preset stores the current station and flashes that button lime for 300 ms with a one-shot timer,
 * and Dispose releases the timer and clears the static instance.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MercuryApp
{
	public partial class AudioRadioPage : ContentPage, IDisposable
	{
		/// <summary>
		/// Set when a page is built and cleared by Dispose, so GetInstance returns null before any
		/// page exists or after disposal, and callers must check for null.
		/// </summary>
		private static AudioRadioPage _instance = null;

		private MraDevice m_mraDevice;
		MuteVolumePowerControl m_muteVolumePowerControl;

		// These variables used when flashing button because of longpress
		System.Threading.Timer m_flashTimer;
		/// <summary>
		/// Colour the button had before the flash, restored when the timer fires; one shared value,
		/// so a second long press before 300 ms have passed first ends the flash showing.
		/// </summary>
		Color m_buttonBackgroundColour;
		/// <summary>
		/// Button whose flash is showing. flashTimerExpired compares against it, so only the newest
		/// flash restores a colour.
		/// </summary>
		Button m_flashButton;
        
		public static AudioRadioPage GetInstance()
		{
			return _instance;
		}

		public AudioRadioPage(MraDevice mraDevice, byte room, Image parentMuteImage, Slider parentVolumeSlider, Image parentPowerImage)
		{
			// Set member variables
			m_mraDevice = mraDevice;
			m_flashTimer = null;

			InitializeComponent();
        
			// Device.OnPlatform takes iOS, Android and WinPhone values in that order, so only iOS
			// gets 20 units of top padding.
			this.Padding = new Thickness(0, Device.OnPlatform(20, 0, 0), 0, 0);
			AudioRadioPageStackLayout.BackgroundColor = Skinning.GetLightGreyBackgroundColour();

			// Create mute, volume and power controls, and give them parent object to draw on
			m_muteVolumePowerControl = new MuteVolumePowerControl(mraDevice, room, AudioRadioStackLayout, parentMuteImage, parentVolumeSlider, parentPowerImage);
			m_muteVolumePowerControl.RefreshControls();

			// Stored before the metadata request and display update below are made.
			_instance = this;
            UpdateDabFmDisplayLayout();

            m_mraDevice.Audio.RadioGetMetaData();
            m_mraDevice.Audio.UpdateRadioDisplay();
		}

		public void Dispose()
		{
			// The null check lets Dispose run more than once, or before any flash has started.
			if (m_flashTimer != null)
			{
				m_flashTimer.Dispose();
			}
			m_flashTimer = null;
			_instance = null;
		}

        #region PRIVATE UI UPDATES
        /// <summary>
        /// RadioGetDabOrFm returns true for FM. In FM the frequency is shown and the third button
        /// shows the current Local or DX setting. In DAB the frequency is hidden and the same
        /// button reads "Scan".
        /// </summary>
        private void UpdateDabFmDisplayLayout()
        {
            if(m_mraDevice.Audio.RadioGetDabOrFm())
            {
                // FM Radio
                FmButton.BackgroundColor = Skinning.GetSelectedButtonBackgroundColour();
                DabButton.BackgroundColor = Skinning.GetLightGreyBackgroundColour();
                FmFrequency.IsVisible = true;

                if(m_mraDevice.Audio.RadioGetFmLocal())
                {
                    ScanLocalDxButton.Text = "Local";
                }
                else
                {
                    ScanLocalDxButton.Text = "DX";
                }
            }
            else
            {
                // DAB Radio
                FmButton.BackgroundColor = Skinning.GetLightGreyBackgroundColour();
                DabButton.BackgroundColor = Skinning.GetSelectedButtonBackgroundColour();
                FmFrequency.IsVisible = false;
                ScanLocalDxButton.Text = "Scan";
            }
        }
        #endregion


        #region PUBLIC MRA EXCHANGES
        /// <summary>
        /// System.Threading.Timer calls this on a pool thread, so the colour is restored through
        /// the main thread. state is the button that was handed to the timer when it was created.
        /// </summary>
        private void flashTimerExpired(object state)
		{
			// Timer has expired so restore up the state of the button
			Button highlightedButton = state as Button;
			if (highlightedButton != null)
			{
				Device.BeginInvokeOnMainThread(() =>
				{
					// On the main thread, like FlashButton: a flash that a later press has already
					// ended leaves the newer one and its timer alone.
					if (highlightedButton == m_flashButton && m_flashTimer != null)
					{
						highlightedButton.BackgroundColor = m_buttonBackgroundColour;

						m_flashTimer.Dispose();
						m_flashTimer = null;
					}
				});
			}
		}
        
 
        /// <summary>
        /// The label changes later on the main thread, so reading FmFrequency.Text right after this
        /// call may still give the old value.
        /// </summary>
        public void SetFmFrequency(string fmFrequency)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                FmFrequency.Text = fmFrequency;
            });
        }

        public void SetDabId(string idString)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                DabId.Text = idString;
            });
        }

        public void SetDabDls(string dlsString)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                DabDls.Text = dlsString;
            });
        }
        
        #endregion

        #region UI CALLBACKS
        void OnDabButton(object sender, EventArgs e)
		{
			// false selects DAB here and true selects FM in OnFmButton. The layout is redrawn
			// straight away from the mode the device reports.
			m_mraDevice.Audio.RadioSetDabOrFm(false);
			UpdateDabFmDisplayLayout();
		}

		void OnFmButton(object sender, EventArgs e)
		{
			m_mraDevice.Audio.RadioSetDabOrFm(true);
			UpdateDabFmDisplayLayout();
		}

		/// <summary>
		/// One button with two jobs. In FM it flips Local/DX and relabels itself. In DAB it starts
		/// a scan and keeps its "Scan" label.
		/// </summary>
		void OnScanLocalDxButton(object sender, EventArgs e)
		{
			if (m_mraDevice.Audio.RadioGetDabOrFm())
			{
				bool radioIsLocal = m_mraDevice.Audio.RadioGetFmLocal();
				m_mraDevice.Audio.RadioSetFmLocal(!radioIsLocal);
				UpdateDabFmDisplayLayout();
			}
			else
			{
				m_mraDevice.Audio.RadioStartDabScan();
			}
		}

		void OnPrevButton(object sender, EventArgs e)
		{
			m_mraDevice.Audio.RadioPrevStation();
			
		}

		void OnNextButton(object sender, EventArgs e)
		{
			m_mraDevice.Audio.RadioNextStation();
		}

		/// <summary>
		/// Each preset n (1 to 6) has a pair of handlers. A tap selects stored station n, and a
		/// long press stores the current station into n and then flashes the pressed button.
		/// </summary>
		void Tapped_Preset1(object sender, MR.Gestures.TapEventArgs e)
		{
			m_mraDevice.Audio.RadioDabSelectPresetStation(1);
		}

		void LongPress_Preset1(object sender, MR.Gestures.LongPressEventArgs e)
		{
			m_mraDevice.Audio.RadioDabStoreStation(1);
			// The cast throws InvalidCastException if this gesture is attached to anything other
			// than a Button.
			FlashButton((Button)sender);
		}

		void Tapped_Preset2(object sender, MR.Gestures.TapEventArgs e)
		{
			m_mraDevice.Audio.RadioDabSelectPresetStation(2);
		}

		void LongPress_Preset2(object sender, MR.Gestures.LongPressEventArgs e)
		{
			m_mraDevice.Audio.RadioDabStoreStation(2);
			FlashButton((Button)sender);
		}

		void Tapped_Preset3(object sender, MR.Gestures.TapEventArgs e)
		{
			m_mraDevice.Audio.RadioDabSelectPresetStation(3);
		}

		void LongPress_Preset3(object sender, MR.Gestures.LongPressEventArgs e)
		{
			m_mraDevice.Audio.RadioDabStoreStation(3);
			FlashButton((Button)sender);
		}

		void Tapped_Preset4(object sender, MR.Gestures.TapEventArgs e)
		{
			m_mraDevice.Audio.RadioDabSelectPresetStation(4);
		}

		void LongPress_Preset4(object sender, MR.Gestures.LongPressEventArgs e)
		{
			m_mraDevice.Audio.RadioDabStoreStation(4);
			FlashButton((Button)sender);
		}

		void Tapped_Preset5(object sender, MR.Gestures.TapEventArgs e)
		{
			m_mraDevice.Audio.RadioDabSelectPresetStation(5);
		}

		void LongPress_Preset5(object sender, MR.Gestures.LongPressEventArgs e)
		{
			m_mraDevice.Audio.RadioDabStoreStation(5);
			FlashButton((Button)sender);
		}

		void Tapped_Preset6(object sender, MR.Gestures.TapEventArgs e)
		{
			m_mraDevice.Audio.RadioDabSelectPresetStation(6);
		}

		void LongPress_Preset6(object sender, MR.Gestures.LongPressEventArgs e)
		{
			m_mraDevice.Audio.RadioDabStoreStation(6);
			FlashButton((Button)sender);
		}


		/// <summary>
		/// Runs on the main thread. Example: long-pressing preset 2 during preset 1's flash gives
		/// preset 1 its saved colour back, then preset 2 is saved and turned lime. Pressing the
		/// same button twice first restores it, so the saved colour is never lime.
		/// </summary>
		private void FlashButton(Button button)
		{
			// A flash still showing is ended first, so its button gets its own colour back and its
			// timer is released before this one replaces it.
			if (m_flashTimer != null)
			{
				m_flashTimer.Dispose();
				m_flashButton.BackgroundColor = m_buttonBackgroundColour;
			}
			m_flashButton = button;
			// The colour is read before the button turns lime, so the timer can put back the real
			// colour.
			m_buttonBackgroundColour = button.BackgroundColor;
			button.BackgroundColor = Color.Lime;
			// A due time of 300 ms with an Infinite period makes the timer fire once.
			m_flashTimer = new System.Threading.Timer(new System.Threading.TimerCallback(flashTimerExpired), button, 300, System.Threading.Timeout.Infinite);
		}
		#endregion
	}
}
