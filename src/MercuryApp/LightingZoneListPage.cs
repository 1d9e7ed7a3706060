/*
 * Lists the device's lighting zones as tappable frames and rebuilds the whole list whenever the
 * zone data reports a change. A one-second timer polls that change flag on a background thread,
 * and UpdateZoneList marshals the rebuild onto the main thread. Tapping a zone's name opens a
 * rename dialog that saves to the device, while tapping the frame opens that zone's scene list.
 * Other buttons push add or discovery pages or select scene 0 in every zone.
 */
using System;
using System.Threading;
using System.Timers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


#pragma warning disable CS4014

namespace MercuryApp
{
	public partial class LightingZoneListPage : ContentPage
	{
        /// <summary>
        /// Started in the constructor and again by OnAppearing, and stopped by OnDisappearing.
        /// </summary>
        private System.Timers.Timer m_checkZoneListTimer;
        private MraDevice m_mraDevice;
        /// <summary>
        /// Held around the navigation check and push in each zone frame's tap handler.
        /// </summary>
        private Mutex m_tapHandlerMutex;
        
        public LightingZoneListPage (MraDevice mraDevice)
		{
			InitializeComponent();

            this.Padding = new Thickness(0, Device.OnPlatform(20, 0, 0), 0, 0);

            m_mraDevice = mraDevice;
            m_tapHandlerMutex = new Mutex();

            ZoneListPageStackLayout.BackgroundColor = Skinning.GetLightGreyBackgroundColour();
                       
            // Zones already known are shown at once instead of waiting for the first timer tick.
            if (m_mraDevice.Lighting.LightingZones.GetNumLightingZones() > 0)
            {
                UpdateZoneList();
            }
            
            // Setup timer to tickle the UI to check for zone list updates
            m_checkZoneListTimer = new System.Timers.Timer(1000);
            // System.Timers.Timer raises Elapsed on a thread-pool thread, which is why
            // UpdateZoneList queues its UI work.
            m_checkZoneListTimer.Elapsed += OnCheckTimerExpired;
            m_checkZoneListTimer.Start();
        }

        protected override void OnAppearing()
        {
            m_checkZoneListTimer.Start();
        }

        /// <summary>
        /// The timer stops while the page is hidden or has been left, so a page no longer shown
        /// does not take the change flag from the one on screen; OnAppearing starts it again.
        /// </summary>
        protected override void OnDisappearing()
        {
            m_checkZoneListTimer.Stop();
        }

        // Periodically check to see if there are any new lighting zones, or any changes in the data
        // in any existing lighting zones and if so refresh the zone list
        private void OnCheckTimerExpired(object sender, System.EventArgs e)
        {
            // The flag is read and cleared in one call, so each change triggers one rebuild.
            if( m_mraDevice.Lighting.LightingZones.GetLightingZonesHaveChangedAndClear() == true )
            {
                UpdateZoneList();
            }
        }

        public void UpdateZoneList()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // Every frame is discarded and rebuilt, so names, circuit counts and tap handlers
                // come from the current zone objects.
                ZoneListStackLayout.Children.Clear();

                foreach (var lightingZone in m_mraDevice.Lighting.LightingZones.GetLightingZones())
                {
                    ZoneListStackLayout.Children.Add(CreateLightingZoneInfoView(lightingZone));
                }
            });
        }
 
        #region event handlers

        private void OnSwitchAllCircuitsOffButton(object sender, EventArgs e)
        {
            foreach (var lightingZone in m_mraDevice.Lighting.LightingZones.GetLightingZones())
            {
                if (lightingZone != null)
                {
                    // Scene 0 is selected for each zone; the list on this page is not rebuilt by
                    // it.
                    m_mraDevice.Lighting.SelectLightingScene(lightingZone.ZoneNumber, 0);
                }
            }
        }

        private void OnManualAddZoneButton(object sender, EventArgs e)
        {
            this.Navigation.PushAsync(new LightingManualAddZonePage(m_mraDevice));
        }

        private void OnManualAddCircuitButton(object sender, EventArgs e)
        {
            this.Navigation.PushAsync(new LightingManualAddCircuitPage(m_mraDevice));
        }

        private void OnAutoDiscoverButton( object sender, EventArgs e )
        {
            this.Navigation.PushAsync(new LightingAutoDiscoveryPage(m_mraDevice));
        }

        private View CreateLightingZoneInfoView(MraDevice.LightingControl.LightingZone lightingZone)
        {
            Label zoneNameLabel = new Label
            {
                Text = lightingZone.ZoneName,
                TextColor = Skinning.GetTextColour(),
                FontSize = Skinning.GetLargeFontSize(),
                FontAttributes = FontAttributes.Bold
            };

            var nameTapGestureRecognizer = new TapGestureRecognizer();
            nameTapGestureRecognizer.Tapped += (sender, e) =>
            {
                OnZoneNameTapped(lightingZone);
            };
            zoneNameLabel.GestureRecognizers.Add(nameTapGestureRecognizer);

            // A zone with 4 circuits shows "4 Circuits".
            string details = string.Format("{0} Circuits", lightingZone.GetNumLightingCircuits());

            // The frame carries the device, so the tap handler can take it from the sender.
            LightingZoneFrame zoneInfoFrame = new LightingZoneFrame(m_mraDevice, lightingZone.ZoneNumber)
            {
                BackgroundColor = Color.White,
                HasShadow = true,

                Content = new StackLayout 
                {
                    Orientation = StackOrientation.Vertical,
                    Spacing = 30,

                    Children =
                    {
                        zoneNameLabel,
                        new Label
                        {
                            Text = details,
                            TextColor = Skinning.GetTextColour(),
                            FontSize = Skinning.GetLargeFontSize(),
                            FontAttributes = FontAttributes.Bold
                        }
                    }
                }
            };

            var zoneTapGestureRecognizer = new TapGestureRecognizer();
            zoneTapGestureRecognizer.Tapped += (s, e) =>
            {
                // WaitOne and ReleaseMutex must run on the same thread, since a Mutex belongs to
                // the thread that acquired it.
                m_tapHandlerMutex.WaitOne();

                // Pushes only while the stack holds exactly two pages, so a repeat tap after the
                // scene list page is already on the stack adds nothing.
                if (this.Navigation.NavigationStack.Count == 2)
                {
                    LightingZoneFrame frame = s as LightingZoneFrame;
                    // s is the frame this recognizer was added to, so the cast yields the
                    // LightingZoneFrame.
                    this.Navigation.PushAsync(new LightingSceneListPage(frame.mraDevice, lightingZone));
                }

                m_tapHandlerMutex.ReleaseMutex();
            };
            zoneInfoFrame.GestureRecognizers.Add(zoneTapGestureRecognizer);
                        
            return zoneInfoFrame;
        }

        class LightingZoneFrame : Frame
        {
            public MraDevice mraDevice { get; set; }
            public byte zone { get; set; }

            public LightingZoneFrame(MraDevice inMraDevice, byte inZone)
            {
                mraDevice = inMraDevice;
                zone = inZone;
            }
        }

        private void OnZoneNameTapped(MraDevice.LightingControl.LightingZone lightingZone)
        {
            if (lightingZone != null)
            {
                // The zone object is the callback argument handed back to SetZoneName.
                EditableTextView.EditText(this, "Zone Name", lightingZone.ZoneName, SetZoneName, lightingZone);
            }
        }

        private void SetZoneName(object callbackFnArg, string newText)
        {
            MraDevice.LightingControl.LightingZone lightingZone = callbackFnArg as MraDevice.LightingControl.LightingZone;
            if (lightingZone != null)
            {
                // Update the zone name
                lightingZone.ZoneName = newText;

                // The rebuild shows the new name before the save call.
                UpdateZoneList();

                // Save the updated name to the MRA
                lightingZone.SaveConfigToMRA();
            }
        }
        #endregion
	}
}
