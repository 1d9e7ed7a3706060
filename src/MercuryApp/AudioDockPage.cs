/*
 * Shows a playback dock for one audio room of a device. The constructor builds mute, volume and
 * power controls linked to the parent page's controls, refreshes them, then stores itself as the
 * static instance that GetInstance returns. Appearing asks the device for dock metadata. The
 * setters update labels on the main thread, so they can be called from other threads. The tap
 * handlers pass transport commands to the device's audio object.
 */
using System;
using Xamarin.Forms;

namespace MercuryApp
{
	public partial class AudioDockPage : ContentPage
	{
		/// <summary>
		/// Holds the most recently constructed page. It stays null until a constructor finishes,
		/// because the constructor assigns it last.
		/// </summary>
		private static AudioDockPage _instance = null;
		private MraDevice m_mraDevice;
		MuteVolumePowerControl m_muteVolumePowerControl;


		public static AudioDockPage GetInstance()
		{
			return _instance;
		}

		public AudioDockPage (MraDevice mraDevice, byte room, Image parentMuteImage, Slider parentVolumeSlider, Image parentPowerImage)
		{
			// Save the mra device
			m_mraDevice = mraDevice;

			InitializeComponent ();

			// Clear the top area the same as the navigation bar on iOS
			Padding = new Thickness (0,Device.OnPlatform(20,0,0),0,0);

			// Set background colour
			AudioDockPageStackLayout.BackgroundColor = Skinning.GetLightGreyBackgroundColour ();

			// Create the mute / volume controls
			m_muteVolumePowerControl = new MuteVolumePowerControl (mraDevice, room, AudioDockStackLayout, parentMuteImage, parentVolumeSlider, parentPowerImage);

			// Refresh the controls
			m_muteVolumePowerControl.RefreshControls ();

			// Save static reference to this instance (returned by GetInstance)
			_instance = this;
		}

		protected override void OnAppearing()
		{
			// Refresh metadata on dock
			m_mraDevice.Audio.AudioDockGetMetaData ();
		}

		public void SetArtist(String artist)
		{
			Device.BeginInvokeOnMainThread(() => 
			{
				DockArtist.Text = artist;
			});
		}

		public void SetAlbum(String album)
		{
			Device.BeginInvokeOnMainThread(() => 
			{
				DockAlbum.Text = album;
			});
		}

		public void SetTrackTitle(String trackTitle)
		{
			Device.BeginInvokeOnMainThread(() => 
			{
				DockTrackTitle.Text = trackTitle;
			});
		}

		public void SetTrackPos(int trackCurrentPosMs, int trackLenMs)
		{
			// Computed before the dispatch as a 0–1 fraction, e.g. 30000 of 120000 ms gives 0.25.
			float trackPos = (float)trackCurrentPosMs / trackLenMs;
			Device.BeginInvokeOnMainThread(() => 
			{
				// Set the progress bar
				DockTrackProgressBar.Progress = trackPos;
				// Set the times
				DockTrackPos.Text = MsTimeToStr(trackCurrentPosMs);
				DockTrackRemain.Text = MsTimeToStr(trackLenMs - trackCurrentPosMs);
			});
		}

		String MsTimeToStr(int timeMs)
		{
			int secs = timeMs / 1000;
			// Truncates to whole seconds, then formats as mm:ss, e.g. 125999 ms is 125 s, shown as
			// "02:05". Minutes are not capped, so 3600000 ms shows as "60:00".
			return String.Format("{0:D2}:{1:D2}", secs/60, secs%60);
		}

		void OnPrevTrackTapped(object sender, object tapHandlerArgs) {
			m_mraDevice.Audio.AudioDockPrevTrack ();
		}

		void OnPlayTapped(object sender, object tapHandlerArgs) {
			m_mraDevice.Audio.AudioDockPlay ();
		}

		void OnPauseTapped(object sender, object tapHandlerArgs) {
			m_mraDevice.Audio.AudioDockPause ();
		}

		void OnNextTrackTapped(object sender, object tapHandlerArgs) {
			m_mraDevice.Audio.AudioDockNextTrack ();
		}
	}
}
