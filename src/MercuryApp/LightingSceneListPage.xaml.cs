/*
 * Shows one lighting zone's scenes and a grid of up to sixteen circuit bulbs, each an image with a
 * percentage label. Scene buttons and All Off send a scene number to the device through
 * MraDevice.Lighting, and Edit opens LightingSettingsPage for the current scene. While the page is
 * shown, a one-second timer asks the device to interrogate the zone. UpdateLightIcons, public and
 * run under a lock, reads each circuit's level for the current scene and refreshes its bulb.
 * LampStateInfo remembers each circuit's last icon state, so an image is replaced only when Off,
 * On or Dimmed changes, while image and label updates are queued to the main thread.
 */
using System;
using System.Threading;
using System.Net;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Linq;

namespace MercuryApp
{
	public partial class LightingSceneListPage : ContentPage
	{
		private class DimmerCycler
		{
			public void OnDown(byte channel)
			{
			}

			public void OnUp(byte channel)
			{
			}
		}
		/// <summary>
		/// Holds the most recently constructed page, assigned at the end of the constructor;
		/// GetInstance returns null until a page has been built.
		/// </summary>
		private static LightingSceneListPage _instance;

		public static LightingSceneListPage GetInstance()
		{
			return _instance;
		}

		/// <summary>
		/// Caches one LampState per circuit, indexed by channel minus one, so UpdateLightIcon can
		/// tell whether a bulb image must be replaced.
		/// </summary>
		private class LampStateInfo
		{
			public int NumCircuits { get; set; }
			private ChannelState[] m_channelState;

			public LampStateInfo(int numCircuits)
			{
				NumCircuits = numCircuits;
				// Sized for the largest zone rather than numCircuits, so NumCircuits can later
				// change up to MaxCircuitsPerZone without reallocating; every entry starts as Off,
				// the enum's default value.
				m_channelState = new ChannelState[MraDevice.LightingControl.LightingZone.MaxCircuitsPerZone];
			}

			/// <summary>
			/// Channels are 1-based; a channel of 0 or above NumCircuits is ignored.
			/// </summary>
			public void SetChannelLampState(byte channel, LampState lampState)
			{
				if (channel >= 1 && channel <= NumCircuits)
				{
					m_channelState[channel - 1].m_lampState = lampState;
				}
			}

			/// <summary>
			/// Returns false both for an unchanged state and for a channel outside 1..NumCircuits.
			/// Because entries start as Off, a circuit first seen at level 0 reports no change, so
			/// its image is not set by this code.
			/// </summary>
			public bool ChannelIconHasChanged(byte channel, LampState lampState)
			{
				bool changed = false;

				if (channel >= 1 && channel <= NumCircuits)
				{
					if (m_channelState[channel - 1].m_lampState != lampState)
					{
						changed = true;
					}
				}

				return changed;
			}

			private struct ChannelState
			{
				public LampState m_lampState;
			}

			public enum LampState
			{
				Off,
				On,
				Dimmed
			}
		}
		
		/// <summary>
		/// Guards m_lampStateInfo and the icon refresh in OnAppearing, UpdateLightIcons and
		/// UpdateSelectedScene.
		/// </summary>
		private object m_lockObject;
		/// <summary>
		/// Created in OnAppearing and disposed in OnDisappearing; null while the page is hidden.
		/// </summary>
		private Timer m_timer;
		/// <summary>
		/// Created by the first UpdateLightIcons call, then kept so cached icon states last across
		/// appearances of the page.
		/// </summary>
		private LampStateInfo m_lampStateInfo;
		private MraDevice m_mraDevice;
		private MraDevice.LightingControl.LightingZone m_lightingZone;

		public LightingSceneListPage(MraDevice mraDevice, MraDevice.LightingControl.LightingZone lightingZone)
		{
			m_lockObject = new object();
			m_mraDevice = mraDevice;
			m_lightingZone = lightingZone;

			// Must run first, since the lines after it set properties on the XAML-named controls
			// it creates.
			InitializeComponent();

			// Set the display size, font sizes and colours according to the display being used
			// iPhone's have 20 pixel high status bar that can be turned off and on - iPad's don't have an on/off option!
			this.Padding = new Thickness(0, Device.OnPlatform(20, 0, 0), 0, 0);
			Title = lightingZone.ZoneName + ": Scenes";
			
			LightingSceneListPageStackLayout.BackgroundColor = Skinning.GetLightGreyBackgroundColour();

			Scene1Button.BackgroundColor = Skinning.GetUnselectedButtonBackgroundColour();
			Scene2Button.BackgroundColor = Skinning.GetUnselectedButtonBackgroundColour();
			Scene3Button.BackgroundColor = Skinning.GetUnselectedButtonBackgroundColour();
			Scene4Button.BackgroundColor = Skinning.GetUnselectedButtonBackgroundColour();
			EditSceneButton.BackgroundColor = Skinning.GetUnselectedButtonBackgroundColour();

			AllOffButton.BackgroundColor = Skinning.GetUnselectedButtonBackgroundColour();

			C1LampLabel.TextColor = Skinning.GetTextColour();
			C2LampLabel.TextColor = Skinning.GetTextColour();
			C3LampLabel.TextColor = Skinning.GetTextColour();
			C4LampLabel.TextColor = Skinning.GetTextColour();
			C5LampLabel.TextColor = Skinning.GetTextColour();
			C6LampLabel.TextColor = Skinning.GetTextColour();
			C7LampLabel.TextColor = Skinning.GetTextColour();
			C8LampLabel.TextColor = Skinning.GetTextColour();
			C9LampLabel.TextColor = Skinning.GetTextColour();
			C10LampLabel.TextColor = Skinning.GetTextColour();
			C11LampLabel.TextColor = Skinning.GetTextColour();
			C12LampLabel.TextColor = Skinning.GetTextColour();
			C13LampLabel.TextColor = Skinning.GetTextColour();
			C14LampLabel.TextColor = Skinning.GetTextColour();
			C15LampLabel.TextColor = Skinning.GetTextColour();
			C16LampLabel.TextColor = Skinning.GetTextColour();

			// Assigned last, after every control has been styled.
			_instance = this;
		}

		protected override void OnAppearing()
		{
			lock (m_lockObject)
			{
				byte circuit;

				// Circuit numbers are 1-based, so index circuit shows bulb circuit + 1. With 5
				// circuits and a maximum of 16, bulbs 1 to 5 are shown, and the second loop,
				// continuing from circuit = 5, hides bulbs 6 to 16.
				for (circuit = 0; circuit < m_lightingZone.GetNumLightingCircuits(); circuit++)
				{
					SetBulbVisible((byte)(circuit + 1), true);
				}

				for (; circuit < MraDevice.LightingControl.LightingZone.MaxCircuitsPerZone; circuit++)
				{
					SetBulbVisible((byte)(circuit + 1), false);
				}

				// Refreshes icons before the timer starts; the lock taken again inside
				// UpdateLightIcons is re-entered by the same thread, which Monitor allows.
				UpdateLightIcons();
			}

			// First tick after one second, then every second; the callback runs on a thread-pool
			// thread, not the UI thread.
			m_timer = new Timer(HandleTimerTick, null, 1000, 1000);
		}

		protected override void OnDisappearing()
		{
			// Relies on OnAppearing having created the timer; a tick already in progress can still
			// finish after Dispose.
			m_timer.Dispose();
			m_timer = null;
		}

		private void HandleTimerTick(object state)
		{
			// Polls only when the device has an address other than IPAddress.Any and no automatic
			// zone and channel discovery is running.
			if (m_mraDevice.DeviceIPAddress != IPAddress.Any && !m_mraDevice.Lighting.AutoZoneAndChannelDiscoveryInProgress())
			{
				m_mraDevice.Lighting.InterrogateZone(m_lightingZone.ZoneNumber);
			}
		}

		public void UpdateSelectedScene()
		{
			lock (m_lockObject)
			{
			}
		}

		public void UpdateLightIcons()
		{
			lock (m_lockObject)
			{
				// Built on first use with the zone's current circuit count.
				if (m_lampStateInfo == null)
				{
					m_lampStateInfo = new LampStateInfo(m_lightingZone.GetNumLightingCircuits());
				}

				// When the zone's circuit count changes only the count is updated; the array
				// already covers MaxCircuitsPerZone, so cached states of channels that remain are
				// kept.
				if (m_lampStateInfo.NumCircuits != m_lightingZone.GetNumLightingCircuits())
				{
					m_lampStateInfo.NumCircuits = m_lightingZone.GetNumLightingCircuits();
				}

				for (byte channel = 1; channel <= m_lampStateInfo.NumCircuits; channel++)
				{
					UpdateLightIcon(m_lampStateInfo, channel);
				}
			}
		}

		private void UpdateLightIcon(LampStateInfo lampStateInfo, byte channel)
		{
			if (lampStateInfo != null)
			{
				if (channel >= 1 && channel <= lampStateInfo.NumCircuits)
				{
					// Only update the image (and ImageSource for that image) if the mode has changed to reduce memory usage from
					//  having to re-create the ImageSource.

					byte selectedScene = m_lightingZone.GetCurrentScene();
					LampStateInfo.LampState lampState = LampStateInfo.LampState.Off;

					// This channel's level in the zone's current scene drives both the icon and
					// the label.
					byte dimLevel = m_lightingZone.GetLightLevel(selectedScene, channel);
					// 0 maps to Off, exactly MaxLightLevel to On, anything in between to Dimmed; a
					// level of 40, for example, gives Dimmed.
					if (dimLevel == 0)
					{
						lampState = LampStateInfo.LampState.Off;
					}
					else if (dimLevel == MraDevice.LightingControl.MaxLightLevel)
					{
						lampState = LampStateInfo.LampState.On;
					}
					else
					{
						lampState = LampStateInfo.LampState.Dimmed;
					}

					// Each case records the new state as its image is requested, keeping the cache
					// in step; the string names convert implicitly to an ImageSource.
					if (lampStateInfo.ChannelIconHasChanged(channel, lampState))
					{
						switch (lampState)
						{
							case LampStateInfo.LampState.Off:
								lampStateInfo.SetChannelLampState(channel, lampState);
								SetBulbImage(channel, "lightbulb_off_black");
								break;

							case LampStateInfo.LampState.On:
								lampStateInfo.SetChannelLampState(channel, lampState);
								SetBulbImage(channel, "lightbulb_on_orange");
								break;

							case LampStateInfo.LampState.Dimmed:
								lampStateInfo.SetChannelLampState(channel, lampState);
								SetBulbImage(channel, "lightbulb_dimmed_orange");
								break;
						}
					}

					// Integer scaling from the device range 0..99 to a percentage. For
					// example, 99 gives 100%, 50 gives 50% (5000 / 99 = 50.5, truncated) and 1
					// gives 1%. The label is rewritten on every update, so it follows a move
					// between two dimmed levels, which leaves the icon as it is.
					var percent = dimLevel * 100 / MraDevice.LightingControl.MaxLightLevel;
					string labelText = percent + "%";
					SetBulbLabel(channel, labelText);
				}
			}
		}

		/// <summary>
		/// Sets IsVisible directly rather than through the main thread; its caller here is
		/// OnAppearing. A circuit without a control is skipped.
		/// </summary>
		private void SetBulbVisible(byte circuit, Boolean visible)
		{
			Image bulbImage = GetBulbImage(circuit);

			if (bulbImage != null)
			{
				bulbImage.IsVisible = visible;
			}

			Label bulbLabel = GetBulbLabel(circuit);

			if (bulbLabel != null)
			{
				bulbLabel.IsVisible = visible;
			}
		}

		/// <summary>
		/// Maps circuits 1 to 16 onto the XAML images; any other number yields null, which every
		/// caller checks.
		/// </summary>
		private Image GetBulbImage(byte circuit)
		{
			Image bulbImage = null;

			switch (circuit)
			{
				case 1:
					bulbImage = C1LampImage;
					break;

				case 2:
					bulbImage = C2LampImage;
					break;

				case 3:
					bulbImage = C3LampImage;
					break;

				case 4:
					bulbImage = C4LampImage;
					break;

				case 5:
					bulbImage = C5LampImage;
					break;

				case 6:
					bulbImage = C6LampImage;
					break;

				case 7:
					bulbImage = C7LampImage;
					break;

				case 8:
					bulbImage = C8LampImage;
					break;

				case 9:
					bulbImage = C9LampImage;
					break;

				case 10:
					bulbImage = C10LampImage;
					break;

				case 11:
					bulbImage = C11LampImage;
					break;

				case 12:
					bulbImage = C12LampImage;
					break;

				case 13:
					bulbImage = C13LampImage;
					break;

				case 14:
					bulbImage = C14LampImage;
					break;

				case 15:
					bulbImage = C15LampImage;
					break;

				case 16:
					bulbImage = C16LampImage;
					break;

				default:
					bulbImage = null;
					break;
			}

			return bulbImage;
		}

		/// <summary>
		/// Queues the assignment to the main thread so callers on any thread can use it; the image
		/// changes some time after this returns.
		/// </summary>
		private void SetBulbImage(byte circuit, ImageSource imageSource)
		{
			Image bulbImage = GetBulbImage(circuit);

			if (bulbImage != null)
			{
				Device.BeginInvokeOnMainThread(
					() =>
					{
						bulbImage.Source = imageSource;
					});
			}
		}

		/// <summary>
		/// Same 1-to-16 mapping as GetBulbImage, for the percentage labels.
		/// </summary>
		private Label GetBulbLabel(byte circuit)
		{
			Label bulbLabel = null;

			switch (circuit)
			{
				case 1:
					bulbLabel = C1LampLabel;
					break;

				case 2:
					bulbLabel = C2LampLabel;
					break;

				case 3:
					bulbLabel = C3LampLabel;
					break;

				case 4:
					bulbLabel = C4LampLabel;
					break;

				case 5:
					bulbLabel = C5LampLabel;
					break;

				case 6:
					bulbLabel = C6LampLabel;
					break;

				case 7:
					bulbLabel = C7LampLabel;
					break;

				case 8:
					bulbLabel = C8LampLabel;
					break;

				case 9:
					bulbLabel = C9LampLabel;
					break;

				case 10:
					bulbLabel = C10LampLabel;
					break;

				case 11:
					bulbLabel = C11LampLabel;
					break;

				case 12:
					bulbLabel = C12LampLabel;
					break;

				case 13:
					bulbLabel = C13LampLabel;
					break;

				case 14:
					bulbLabel = C14LampLabel;
					break;

				case 15:
					bulbLabel = C15LampLabel;
					break;

				case 16:
					bulbLabel = C16LampLabel;
					break;

				default:
					bulbLabel = null;
					break;
			}

			return bulbLabel;
		}

		/// <summary>
		/// Like SetBulbImage, queues the change to the main thread; an unknown circuit does
		/// nothing.
		/// </summary>
		private void SetBulbLabel(byte circuit, string text)
		{
			Label bulbLabel = GetBulbLabel(circuit);

			if (bulbLabel != null)
			{
				Device.BeginInvokeOnMainThread(
					() =>
					{
						bulbLabel.Text = text;
					});
			}
		}

		/// <summary>
		/// Each scene handler highlights its own button, clears the other three, then sends its
		/// scene number, 1 to 4, through OnSceneButtonClicked.
		/// </summary>
		void OnScene1ButtonClicked(object sender, EventArgs e)
		{
			Device.BeginInvokeOnMainThread(
				() =>
				{
					Scene1Button.BackgroundColor = Skinning.GetSelectedButtonBackgroundColour();
					Scene2Button.BackgroundColor = Skinning.GetUnselectedButtonBackgroundColour();
					Scene3Button.BackgroundColor = Skinning.GetUnselectedButtonBackgroundColour();
					Scene4Button.BackgroundColor = Skinning.GetUnselectedButtonBackgroundColour();
				});

			OnSceneButtonClicked(1);
		}

		void OnScene2ButtonClicked(object sender, EventArgs e)
		{
			Device.BeginInvokeOnMainThread(
				() =>
				{
					Scene1Button.BackgroundColor = Skinning.GetUnselectedButtonBackgroundColour();
					Scene2Button.BackgroundColor = Skinning.GetSelectedButtonBackgroundColour();
					Scene3Button.BackgroundColor = Skinning.GetUnselectedButtonBackgroundColour();
					Scene4Button.BackgroundColor = Skinning.GetUnselectedButtonBackgroundColour();
				});

			OnSceneButtonClicked(2);
		}

		void OnScene3ButtonClicked(object sender, EventArgs e)
		{
			Device.BeginInvokeOnMainThread(
				() =>
				{
					Scene1Button.BackgroundColor = Skinning.GetUnselectedButtonBackgroundColour();
					Scene2Button.BackgroundColor = Skinning.GetUnselectedButtonBackgroundColour();
					Scene3Button.BackgroundColor = Skinning.GetSelectedButtonBackgroundColour();
					Scene4Button.BackgroundColor = Skinning.GetUnselectedButtonBackgroundColour();
				});

			OnSceneButtonClicked(3);
		}

		void OnScene4ButtonClicked(object sender, EventArgs e)
		{
			Device.BeginInvokeOnMainThread(
				() =>
				{
					Scene1Button.BackgroundColor = Skinning.GetUnselectedButtonBackgroundColour();
					Scene2Button.BackgroundColor = Skinning.GetUnselectedButtonBackgroundColour();
					Scene3Button.BackgroundColor = Skinning.GetUnselectedButtonBackgroundColour();
					Scene4Button.BackgroundColor = Skinning.GetSelectedButtonBackgroundColour();
				});

			OnSceneButtonClicked(4);
		}

		void OnSceneButtonClicked(byte scene)
		{
			// Sends the selection for this zone to the device; bulbs are not refreshed here but
			// through UpdateLightIcons.
			m_mraDevice.Lighting.SelectLightingScene(m_lightingZone.ZoneNumber, scene);
			UpdateSelectedScene();
		}

		void OnEditSceneButtonClicked(object sender, EventArgs e)
		{
			byte scene = m_lightingZone.GetCurrentScene();

			// A current scene of 0, the number All Off sends, opens no settings page.
			if (scene > 0)
			{
				// PushAsync is not awaited, so the handler returns before navigation completes.
				Navigation.PushAsync(new LightingSettingsPage(m_mraDevice, m_lightingZone.ZoneNumber, scene));
			}
		}

		void OnAllOffButton(object sender, EventArgs e)
		{
			Device.BeginInvokeOnMainThread(
				() =>
				{
					Scene1Button.BackgroundColor = Skinning.GetUnselectedButtonBackgroundColour();
					Scene2Button.BackgroundColor = Skinning.GetUnselectedButtonBackgroundColour();
					Scene3Button.BackgroundColor = Skinning.GetUnselectedButtonBackgroundColour();
					Scene4Button.BackgroundColor = Skinning.GetUnselectedButtonBackgroundColour();
				});

			// Scene 0 stands for All Off here, which is why all four scene buttons lose their
			// highlight and Edit does nothing while the zone reports scene 0.
			m_mraDevice.Lighting.SelectLightingScene(m_lightingZone.ZoneNumber, 0);
		}

		void OnUp_Circuit1(object sender, MR.Gestures.DownUpEventArgs e)
		{
		}

		void OnDown_Circuit1(object sender, MR.Gestures.DownUpEventArgs e)
		{
		}
	}
}
