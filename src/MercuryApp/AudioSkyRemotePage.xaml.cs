/*
 * Shows a remote-control picture for one room and turns taps on it into IR codes sent through the
 * device's Audio object. The constructor builds the shared mute/volume/power control and an
 * ImageMap that ties rectangles of the 240-pixel-wide picture to SkyRemoteButtonsEnum values.
 * OnSkyRemoteTapped takes a single-finger tap, removes the picture's horizontal centring offset
 * and asks the map which button was hit. It then sends that button's fixed code, together with the
 * room, to AudioSendSkyIrtx.
 */
using ValnoZa.General;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MercuryApp
{
	public partial class AudioSkyRemotePage : ContentPage
	{
		private MraDevice m_mraDevice;
		/// <summary>
		/// Sent with every IR code, so the device knows which room the tap is for.
		/// </summary>
		private byte m_room;

		MuteVolumePowerControl m_muteVolumePowerControl;

		ImageMap m_imageMap;

		/// <summary>
		/// Values are stored in the image map as ints and cast back in the tap handler, so both
		/// sides have to use this enum.
		/// </summary>
		enum SkyRemoteButtonsEnum
		{
			PowerOnOff,
			TV, 
			Sky,
			TvGuide,
			BoxOffice,
			Services,
			Interactive,
			Mute,
			i,
			VolUp, 
			VolDown,
			CursorUp, 
			CursorDown, 
			CursorLeft, 
			CursorRight, 
			Select,
			ChannelUp,
			ChannelDown,
			Text,
			BackUp,
			Help,
			Rewind, 
			Pause, 
			Play, 
			FastForward, 
			Record, 
			Stop, 
			Red,
			Green,
			Yellow,
			Blue
		}

		public AudioSkyRemotePage(MraDevice mraDevice, byte room, Image parentMuteImage, Slider parentVolumeSlider, Image parentPowerImage)
		{
			m_mraDevice = mraDevice;
			m_room = room;

			InitializeComponent();
        
			this.Padding = new Thickness(0, Device.OnPlatform(20, 0, 0), 0, 0);
        
			AudioSkyRemotePageStackLayout.BackgroundColor = Skinning.GetLightGreyBackgroundColour();

			// Create mute, volume and power controls, and give them parent object to draw on
			m_muteVolumePowerControl = new MuteVolumePowerControl(mraDevice, room, AudioSkyRemoteStackLayout, parentMuteImage, parentVolumeSlider, parentPowerImage);
			m_muteVolumePowerControl.RefreshControls();

			InitialiseImageMap();
		}

		/// <summary>
		/// Coordinates are in the picture's own pixels, because the tap handler removes the
		/// centring offset before each lookup. Mute, VolUp and VolDown get no rectangle here.
		/// </summary>
		private void InitialiseImageMap()
		{
			m_imageMap = new ImageMap();

			m_imageMap.AddImage((int)SkyRemoteButtonsEnum.PowerOnOff, 161, 3, 192, 32);
			m_imageMap.AddImage((int)SkyRemoteButtonsEnum.TV, 45, 10, 80, 37);
			m_imageMap.AddImage((int)SkyRemoteButtonsEnum.Sky, 94, 26, 146, 56);
			m_imageMap.AddImage((int)SkyRemoteButtonsEnum.TvGuide, 24, 91, 73, 117);
			m_imageMap.AddImage((int)SkyRemoteButtonsEnum.BoxOffice, 56, 60, 105, 86);
			m_imageMap.AddImage((int)SkyRemoteButtonsEnum.Services, 135, 60, 184, 86);
			m_imageMap.AddImage((int)SkyRemoteButtonsEnum.Interactive, 167, 91, 215, 117);
			m_imageMap.AddImage((int)SkyRemoteButtonsEnum.i, 145, 120, 170, 143);
			m_imageMap.AddImage((int)SkyRemoteButtonsEnum.CursorUp, 95, 145, 147, 173);
			m_imageMap.AddImage((int)SkyRemoteButtonsEnum.CursorDown, 95, 230, 148, 259);
			m_imageMap.AddImage((int)SkyRemoteButtonsEnum.CursorLeft, 63, 177, 94, 228);
			m_imageMap.AddImage((int)SkyRemoteButtonsEnum.CursorRight, 149, 177, 179, 228);
			// The Select rectangle sits in the gap between the four cursor rectangles, so a point
			// such as (100, 200) falls in Select alone.
			m_imageMap.AddImage((int)SkyRemoteButtonsEnum.Select, 100, 182, 142, 223);
			m_imageMap.AddImage((int)SkyRemoteButtonsEnum.ChannelUp, 181, 153, 214, 191);
			m_imageMap.AddImage((int)SkyRemoteButtonsEnum.ChannelDown, 181, 212, 215, 252);
			m_imageMap.AddImage((int)SkyRemoteButtonsEnum.Text, 49, 267, 72, 290);
			m_imageMap.AddImage((int)SkyRemoteButtonsEnum.BackUp, 98, 268, 145, 294);
			m_imageMap.AddImage((int)SkyRemoteButtonsEnum.Help, 170, 266, 194, 290);
			m_imageMap.AddImage((int)SkyRemoteButtonsEnum.Rewind, 50, 308, 76, 345);
			m_imageMap.AddImage((int)SkyRemoteButtonsEnum.Pause, 87, 300, 156, 324);
			m_imageMap.AddImage((int)SkyRemoteButtonsEnum.Play, 87, 325, 156, 356);
			m_imageMap.AddImage((int)SkyRemoteButtonsEnum.FastForward, 167, 307, 193, 345);
			m_imageMap.AddImage((int)SkyRemoteButtonsEnum.Record, 75, 358, 113, 388);
			m_imageMap.AddImage((int)SkyRemoteButtonsEnum.Stop, 131, 358, 167, 388);
			m_imageMap.AddImage((int)SkyRemoteButtonsEnum.Red, 55, 390, 77, 412);
			m_imageMap.AddImage((int)SkyRemoteButtonsEnum.Green, 91, 401, 114, 423);
			m_imageMap.AddImage((int)SkyRemoteButtonsEnum.Yellow, 131, 401, 154, 423);
			m_imageMap.AddImage((int)SkyRemoteButtonsEnum.Blue, 167, 390, 189, 412);
		}

		void OnSkyRemoteTapped(object sender, MR.Gestures.TapEventArgs tapHandlerArgs)
		{
			// Taps with more than one finger are ignored.
			if (tapHandlerArgs.NumberOfTouches == 1)
			{
				// Must match the width the picture is drawn at. The map rectangles above assume
				// this width.
				double imageWidth = 240.0;

				// Example: a view 320 wide gives (320-240)/2 = 40, so a tap at (140, 200) is
				// looked up at (100, 200), which is Select and sends 931. A view 200 wide gives
				// -20, so every tap is shifted 20 to the right.
				int xOffset = (int)((tapHandlerArgs.ViewPosition.Width - imageWidth) / 2.0);
				int xPos = (int)tapHandlerArgs.Touches[0].X;
				int yPos = (int)tapHandlerArgs.Touches[0].Y;

				// Taps in the left margin are dropped. y is not adjusted, so the picture is taken
				// to start at the top of the view.
				if (xPos >= xOffset)
				{
					int buttonTouched = m_imageMap.GetImageId(xPos - xOffset, yPos);

					// -1 means the tap hit no rectangle, and then nothing is sent.
					if (buttonTouched != -1)
					{
						switch ((SkyRemoteButtonsEnum)buttonTouched)
						{
							// These three buttons send no code from this handler.
							case SkyRemoteButtonsEnum.Mute:
							case SkyRemoteButtonsEnum.VolUp:
							case SkyRemoteButtonsEnum.VolDown:
								break;

							// Each of the other buttons maps to one fixed code, which is passed on
							// unchanged.
							case SkyRemoteButtonsEnum.PowerOnOff:
								SendSkyIrCode(1011);
								break;

							case SkyRemoteButtonsEnum.TV:
								SendSkyIrCode(891);
								break;

							case SkyRemoteButtonsEnum.Sky:
								SendSkyIrCode(895);
								break;

							case SkyRemoteButtonsEnum.TvGuide:
								SendSkyIrCode(819);
								break;

							case SkyRemoteButtonsEnum.BoxOffice:
								SendSkyIrCode(898);
								break;

							case SkyRemoteButtonsEnum.Services:
								SendSkyIrCode(897);
								break;

							case SkyRemoteButtonsEnum.Interactive:
								SendSkyIrCode(778);
								break;

							case SkyRemoteButtonsEnum.i:
								SendSkyIrCode(820);
								break;

							case SkyRemoteButtonsEnum.CursorUp:
								SendSkyIrCode(935);
								break;

							case SkyRemoteButtonsEnum.CursorDown:
								SendSkyIrCode(934);
								break;

							case SkyRemoteButtonsEnum.CursorLeft:
								SendSkyIrCode(933);
								break;

							case SkyRemoteButtonsEnum.CursorRight:
								SendSkyIrCode(932);
								break;

							case SkyRemoteButtonsEnum.Select:
								SendSkyIrCode(931);
								break;

							case SkyRemoteButtonsEnum.ChannelUp:
								SendSkyIrCode(991);
								break;

							case SkyRemoteButtonsEnum.ChannelDown:
								SendSkyIrCode(990);
								break;

							case SkyRemoteButtonsEnum.Text:
								SendSkyIrCode(963);
								break;

							case SkyRemoteButtonsEnum.BackUp:
								SendSkyIrCode(892);
								break;

							case SkyRemoteButtonsEnum.Help:
								SendSkyIrCode(894);
								break;

							case SkyRemoteButtonsEnum.Rewind:
								SendSkyIrCode(962);
								break;

							case SkyRemoteButtonsEnum.Pause:
								SendSkyIrCode(987);
								break;

							case SkyRemoteButtonsEnum.Play:
								SendSkyIrCode(961);
								break;

							case SkyRemoteButtonsEnum.FastForward:
								SendSkyIrCode(983);
								break;

							case SkyRemoteButtonsEnum.Record:
								SendSkyIrCode(959);
								break;

							case SkyRemoteButtonsEnum.Stop:
								SendSkyIrCode(960);
								break;

							case SkyRemoteButtonsEnum.Red:
								SendSkyIrCode(914);
								break;

							case SkyRemoteButtonsEnum.Green:
								SendSkyIrCode(913);
								break;

							case SkyRemoteButtonsEnum.Yellow:
								SendSkyIrCode(912);
								break;

							case SkyRemoteButtonsEnum.Blue:
								SendSkyIrCode(911);
								break;
						}
					}
				}
			}
		}

		/// <summary>
		/// Adds this page's room to every code it sends.
		/// </summary>
		private void SendSkyIrCode(int irCode)
		{
			m_mraDevice.Audio.AudioSendSkyIrtx(m_room, irCode);
		}
	}
}
