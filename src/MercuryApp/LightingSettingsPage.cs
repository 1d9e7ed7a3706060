/*
 * Shows one slider per circuit of a single lighting zone so one scene's levels can be edited, and
 * sends slider moves, renames and saves to the device. The scene is selected on the device when
 * the page is built. Each OnAppearing adds any missing circuit frames, then refreshes names and
 * levels. m_circuitInfo is the shared table linking circuit numbers to their label and slider:
 * CreateSliderFrame fills it, and the update loops and event handlers read it. UI changes are
 * queued onto the main thread, and setting a slider's value raises its ValueChanged handler, which
 * sends that level on.
 */
using System;
using System.Timers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

#pragma warning disable CS4014

namespace MercuryApp
{
	public partial class LightingSettingsPage : ContentPage
    {
        private MraDevice m_mraDevice;
        /// <summary>
        /// Holds the label and slider made for each circuit; an entry keeps null controls until a
        /// frame is built for it.
        /// </summary>
        private CircuitInfo[] m_circuitInfo;
        private const int MaxCircuitsPerZone = MraDevice.LightingControl.LightingZone.MaxCircuitsPerZone;
        /// <summary>
        /// Zone and scene are fixed for the page's lifetime and passed to every device call the
        /// page makes.
        /// </summary>
        private byte m_zone;
        private byte m_scene;
        
        public LightingSettingsPage(MraDevice mraDevice, byte zone, byte scene)
		{
			m_mraDevice = mraDevice;
            m_zone = zone;
            m_scene = scene;
            
            // One slot for each circuit a zone may hold, indexed by circuit number minus one.
            m_circuitInfo = new CircuitInfo[MaxCircuitsPerZone];
            for( int i = 0 ; i < MaxCircuitsPerZone ; i++ )
            {
                m_circuitInfo[i] = new CircuitInfo();
            }
            
            // Scene 3, for example, gives the title "Scene 3".
            this.Title = "Scene " + scene.ToString();
            
			InitializeComponent();

			// Device.OnPlatform takes iOS, Android and Windows Phone values in that order, so only
			// iOS gets a 20-unit top inset.
			this.Padding = new Thickness(0, Device.OnPlatform(20, 0, 0), 0, 0);
                        
            // Called once per page, ahead of the first OnAppearing that reads this scene's levels.
            mraDevice.Lighting.SelectLightingScene(m_zone, m_scene);
        }

		#region event handlers
        protected override void OnAppearing()
        {
            // Create sliders for available channels
            CreateSliders();

            // Names and levels are refreshed on every appearance, so edits made while the page was
            // hidden show on return; both read the controls that CreateSliders has just stored.
            UpdateCircuitNames();
            ShowCurrentLightingLevels();
        }

		protected override void OnDisappearing()
        {
		}

        /// <summary>
        /// Adds a frame only for a circuit that has none yet, so a further OnAppearing keeps the
        /// frames already shown and their sliders stay the ones refreshed.
        /// </summary>
        private void CreateSliders()
        {
            MraDevice.LightingControl.LightingZone lightingZone = m_mraDevice.Lighting.LightingZones.GetLightingZone(m_zone);
            if (lightingZone != null)
            {
                int numCircuits = lightingZone.GetNumLightingCircuits();
                // Circuits are numbered from 1, so circuit n uses slot n-1; this relies on the
                // zone reporting no more than MaxCircuitsPerZone circuits.
                for (byte circuit = 1; circuit <= numCircuits; circuit++)
                {
                    Frame sliderFrame = m_circuitInfo[circuit - 1].CircuitSlider == null ? CreateSliderFrame(circuit) : null;

                    if (sliderFrame != null)
                    {
                        LightingSettingsPageStackLayout.Children.Add(sliderFrame);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when the zone has no such circuit; that slot in m_circuitInfo then keeps
        /// null controls, which the later loops skip.
        /// </summary>
        private Frame CreateSliderFrame(byte channel)
        {
            Frame frame = null;

            MraDevice.LightingControl.LightingCircuit lightingCircuit = m_mraDevice.Lighting.LightingZones.GetLightingCircuit(m_zone, channel);
            if (lightingCircuit != null)
            {
                Label nameLabel = new Label
                {
                    Text = lightingCircuit.CircuitName,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Skinning.GetTextColour(),
                    FontSize = Skinning.GetLargeFontSize()
                };

                var nameTapGestureRecognizer = new TapGestureRecognizer();
                // channel is a parameter of this call, so each handler keeps its own circuit
                // number without a copy.
                nameTapGestureRecognizer.Tapped += (sender, e) =>
                {
                    OnCircuitNameTapped(channel);
                };
                nameLabel.GestureRecognizers.Add(nameTapGestureRecognizer);

                var slider = new Xamarin.Forms.Slider
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Minimum = MraDevice.LightingControl.MinLightLevel,
                    Maximum = MraDevice.LightingControl.MaxLightLevel
                };
                // Fires whenever Value changes, whether from a user drag or from code such as
                // ShowCurrentLightingLevels and OnAllOffButton, so both paths reach
                // OnLightingChannelSliderChanged.
                slider.ValueChanged += (sender, e) =>
                {
                    OnLightingChannelSliderChanged(channel);
                };

                var stackLayout = new StackLayout
                {
                    BackgroundColor = Skinning.GetLightGreyBackgroundColour(),
                    Padding = 5,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Children = { nameLabel, slider }
                };

                // Frame your layout
                frame = new Frame
                {
                    BackgroundColor = Color.White,
                    Padding = 5,
                    HasShadow = true,
                    Content = stackLayout
                };

                // Stored only after a frame is built; a non-null slider is what marks the circuit
                // as done for CreateSliders.
                m_circuitInfo[channel-1].CircuitNameLabel = nameLabel;
                m_circuitInfo[channel-1].CircuitSlider = slider;
            }

            return frame;
        }

		private void UpdateCircuitNames()
		{
            MraDevice.LightingControl.LightingZone lightingZone = m_mraDevice.Lighting.LightingZones.GetLightingZone(m_zone);
            if (lightingZone != null)
            {
                int numLightingChannels = lightingZone.GetNumLightingCircuits();

                for (byte channel = 1; channel <= numLightingChannels; channel++)
                {
                    MraDevice.LightingControl.LightingCircuit lightingCircuit = m_mraDevice.Lighting.LightingZones.GetLightingCircuit(m_zone, channel);
                    if (lightingCircuit != null)
                    {
                        // A for loop has one shared loop variable, so without this copy each
                        // queued action would see channel already past the last circuit.
                        byte circuitChannel = channel;
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            // Runs later on the main thread and reads the circuit's name at that
                            // moment, so a rename made before it runs is still shown.
                            m_circuitInfo[circuitChannel - 1].CircuitNameLabel.Text = lightingCircuit.CircuitName;
                        });
                    }
                }
            }
		}

        private void ShowCurrentLightingLevels()
        {
            MraDevice.LightingControl.LightingZone lightingZone = m_mraDevice.Lighting.LightingZones.GetLightingZone(m_zone);
            if (lightingZone != null)
            {
                int numLightingChannels = lightingZone.GetNumLightingCircuits();

                for (byte channel = 1; channel <= numLightingChannels; channel++)
                {
                    byte circuitChannel = channel;
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // Slots with no slider, for circuits that GetLightingCircuit did not
                        // return, are skipped.
                        if (m_circuitInfo[circuitChannel - 1].CircuitSlider != null)
                            m_circuitInfo[circuitChannel - 1].CircuitSlider.Value = GetLightingLevel(circuitChannel);
                    });
                }
            }
        }

        private byte GetLightingLevel(byte channel)
        {
            // Stays 0 when the zone cannot be found; otherwise the zone's stored level for this
            // scene and circuit is returned.
            byte lightingLevel = 0;
            MraDevice.LightingControl.LightingZone lightingZone = m_mraDevice.Lighting.LightingZones.GetLightingZone(m_zone);
            if( lightingZone != null)
            {
                lightingLevel = lightingZone.GetLightLevel(m_scene, channel);
            }
            return lightingLevel;
        }

        private void OnCircuitNameTapped(byte channel)
        {
            MraDevice.LightingControl.LightingCircuit lightingCircuit = m_mraDevice.Lighting.LightingZones.GetLightingCircuit(m_zone, channel);
            if (lightingCircuit != null)
            {
                // The circuit is passed as the callback argument, so SetCircuitNameAndSaveToMRA
                // gets it back without a lookup.
                EditableTextView.EditText(this, "Circuit Name", lightingCircuit.CircuitName, SetCircuitNameAndSaveToMRA, lightingCircuit);
            }
        }

        private void SetCircuitNameAndSaveToMRA(object callbackFnArg, string newText)
        {
            // The as-cast gives null for any other object, and then nothing is changed or saved.
            MraDevice.LightingControl.LightingCircuit lightingCircuit = callbackFnArg as MraDevice.LightingControl.LightingCircuit;
            if (lightingCircuit != null)
            {
                lightingCircuit.CircuitName = newText;
                // The local object and labels are updated first; the save then sends the changed
                // config.
                UpdateCircuitNames();

                // Save the updated name to the MRA
                lightingCircuit.SaveConfigToMRA();
            }
        }

        private void OnLightingChannelSliderChanged(byte channel)
        {
            // Value is a double, and the cast to byte drops the fraction, so 37.8 is sent as 37.
            double lightingLevel = m_circuitInfo[channel - 1].CircuitSlider.Value;
            m_mraDevice.Lighting.SetLightLevelAndSendToMRA(m_zone, m_scene, channel, (byte)lightingLevel);
        }

        private void OnAllOffButton(object sender, EventArgs e)
        {
            MraDevice.LightingControl.LightingZone lightingZone = m_mraDevice.Lighting.LightingZones.GetLightingZone(m_zone);
            if (lightingZone != null)
            {
                int numLightingChannels = lightingZone.GetNumLightingCircuits();

                // Each slider is set to 0, and 0 is also sent directly, so circuits without a
                // slider are still set to 0.
                for (byte channel = 1; channel <= numLightingChannels; channel++)
                {
                    // Copied for the queued action, as in UpdateCircuitNames.
                    byte circuitChannel = channel;
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        if (m_circuitInfo[circuitChannel - 1].CircuitSlider != null)
                            m_circuitInfo[circuitChannel - 1].CircuitSlider.Value = 0;
                    });

                    m_mraDevice.Lighting.SetLightLevelAndSendToMRA(m_zone, m_scene, channel, 0);
                }
            }
        }

        private void OnSaveSettingsButton(object sender, EventArgs e)
        {
            // Saves this zone and scene together; the popup appears only after the call returns.
            m_mraDevice.Lighting.SaveLightingSceneToMRA(m_zone, m_scene);
            PopupTextView.ShowPopupText(this, "Settings Saved");
        }

        private void LightOnOff(Xamarin.Forms.Image lightIcon, Slider slider)
        {
            // It's possible to change these from a background thread but since this is not supported in the Forms API the safest
            // thing to do is to always do UI events on the main thread
            Device.BeginInvokeOnMainThread(() =>
            {
                if (slider.Value == 0)
                {
                    slider.Value = MraDevice.LightingControl.MaxLightLevel;
                }
                else
                {
                    slider.Value = 0;
                }
            });
        }
        #endregion

        /// <summary>
        /// Both properties stay null for a slot until CreateSliderFrame fills them.
        /// </summary>
        private class CircuitInfo
        {
            public Label CircuitNameLabel { get; set; }
            public Slider CircuitSlider { get; set; }
        }
    }
}
