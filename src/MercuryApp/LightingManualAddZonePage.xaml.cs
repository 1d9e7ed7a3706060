/*
 * Lets the user add a lighting zone by hand to the device passed in. The constructor applies the
 * skin colours and keeps the device. The button handler parses and range-checks the zone number
 * and circuit count, then sets the zone and adds its circuits. It then flags the discovered
 * devices as changed, saves to the device and pops the page. A flag stops later presses from
 * repeating this work.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MercuryApp
{
    public partial class LightingManualAddZonePage : ContentPage
    {
        private MraDevice m_mraDevice;
        /// <summary>
        /// Set once the zone is saved and the page is popped, so later presses skip the add work.
        /// </summary>
        private bool m_popped;

        public LightingManualAddZonePage(MraDevice mraDevice)
        {
            InitializeComponent();

            ManualAddZonePageStackLayout.BackgroundColor = Skinning.GetLightGreyBackgroundColour();
            Info1Label.TextColor = Skinning.GetTextColour();
            Info2Label.TextColor = Skinning.GetTextColour();
            Info3Label.TextColor = Skinning.GetTextColour();
            Info4Label.TextColor = Skinning.GetTextColour();
            ZoneNameLabel.TextColor = Skinning.GetTextColour();
            ZoneNameEntry.TextColor = Skinning.GetTextColour();
            ZoneNumberLabel.TextColor = Skinning.GetTextColour();
            ZoneNumberEntry.TextColor = Skinning.GetTextColour();
            NumCircuitsLabel.TextColor = Skinning.GetTextColour();
            NumCircuitsEntry.TextColor = Skinning.GetTextColour();

            m_mraDevice = mraDevice;
            m_popped = false;
        }

        /*Perform the work of adding a zone manually*/
        private void OnManualAddZoneButton(object sender, System.EventArgs e)
        {
            if (!m_popped && ZoneNumberEntry.Text != null && NumCircuitsEntry.Text != null)
            {
                // Text that fails to parse leaves 0 here, and so does a value above 255 such as
                // "300". The range check below rejects 0 as an invalid zone ID.
                byte zoneId = 0;
                try
                {
                    zoneId = byte.Parse(ZoneNumberEntry.Text);
                }
                catch
                {
                }
                byte numCircuits = 0;
                try
                {
                    numCircuits = byte.Parse(NumCircuitsEntry.Text);
                }
                catch
                {
                }

                if (zoneId < 1 || zoneId > MraDevice.LightingControl.MaxZonesPerDevice)
                {
                    DisplayAlert("Invalid Zone ID", "Please enter a zone ID\nbetween 1 and " + MraDevice.LightingControl.MaxZonesPerDevice.ToString(), "OK", " ");
                    return;
                }

                if (numCircuits < 1 || numCircuits > MraDevice.LightingControl.LightingZone.MaxCircuitsPerZone)
                {
                    DisplayAlert("Invalid Number of Circuits", "Please enter a value\nbetween 1 and " + MraDevice.LightingControl.LightingZone.MaxCircuitsPerZone.ToString(), "OK", " ");
                    return;
                }

                // Every zone and circuit made here goes on network 1.
                byte networkId = 1;

                string zoneName = ZoneNameEntry.Text;
                // An empty name falls back to the number, so zone 4 becomes "Zone 4".
                if (zoneName == null || zoneName.Length == 0)
                {
                    zoneName = "Zone " + zoneId.ToString();
                }

                /*when creat new zone, creat zone first with setting zone and nothing else*/
                m_mraDevice.Lighting.LightingZones.SetLightingZone(m_mraDevice, zoneName, MraDevice.GetNextUniqueId(), networkId, zoneId); 
                MraDevice.LightingControl.LightingZone zone = m_mraDevice.Lighting.LightingZones.GetLightingZone(zoneId);                   /*get that zone object*/
                // If the zone isn't found after being set, no circuits are added, but the save and
                // pop still happen.
                if (zone != null)
                {
                    // Circuits are numbered from 1, so a count of 3 adds "Circuit 1" to "Circuit
                    // 3", each with a new unique id.
                    for (byte circuitIndex = 1; circuitIndex <= numCircuits; circuitIndex++)
                    {
                        zone.SetLightingCircuit("Circuit " + circuitIndex.ToString(), MraDevice.GetNextUniqueId(), networkId, zoneId, circuitIndex, 0);/*Add circuits to the zones object by calling zone funtion*/
                    }
                }

                DiscoveryClient.GetInstance().SetDiscoveredDevicesHaveChanged();

                m_mraDevice.Lighting.SaveAllZonesAndCircuitsToMRA();    /*save u info with mra*/
                // Set before popping so a press made while the page is leaving does not add the
                // zone again.
                m_popped = true;
                Navigation.PopAsync();
            }
            else 
            {
                // Also reached after the page has been popped, since the flag is part of the check
                // above.
                DisplayAlert("Invalid Entry", "Please enter at least a zone ID\nand the number of circuits", "OK", " ");
            }
        }
    }
}
