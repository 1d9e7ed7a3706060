/*
 * Lets the user add a lighting circuit by hand to an existing zone of one MRA device. The
 * constructor applies the Skinning colours and keeps the device. The button handler checks the
 * typed zone number and the zone's free room, then creates the circuit with the next number and a
 * fresh id and saves it to the device. It then marks the device's zones and the discovered devices
 * as changed and pops the page, only once.
 */
using Xamarin.Forms;

namespace MercuryApp
{
    public partial class LightingManualAddCircuitPage : ContentPage
    {
        private MraDevice m_mraDevice;
        /// <summary>
        /// Set when the pop starts, so taps that arrive before the page has gone add no second
        /// circuit.
        /// </summary>
        private bool m_popped;

        public LightingManualAddCircuitPage(MraDevice mraDevice)
        {
            InitializeComponent();

            ManualAddCircuitPageStackLayout.BackgroundColor = Skinning.GetLightGreyBackgroundColour();
            InfoLabel.TextColor = Skinning.GetTextColour();
            ZoneNumberLabel.TextColor = Skinning.GetTextColour();
            ZoneNumberEntry.TextColor = Skinning.GetTextColour();
            CircuitNameLabel.TextColor = Skinning.GetTextColour();
            CircuitNameEntry.TextColor = Skinning.GetTextColour();

            m_mraDevice = mraDevice;
            m_popped = false;
        }

        /// <summary>
        /// The new circuit takes the zone's next number, since circuits are walked as 1..count.
        /// </summary>
        private void OnManualAddCircuitButton(object sender, System.EventArgs e)
        {
            if (m_popped)
            {
                return;
            }

            byte zoneId = 0;
            // Text that does not parse as a byte (null, empty, letters or over 255) leaves zoneId
            // at 0, and zone 0 is then looked up like any other number.
            byte.TryParse(ZoneNumberEntry.Text, out zoneId);
            MraDevice.LightingControl.LightingZone zone = m_mraDevice.Lighting.LightingZones.GetLightingZone(zoneId);
            if (zone == null)
            {
                DisplayAlert("Invalid Zone ID", "Please enter the ID\nof an existing zone", "OK", " ");
                return;
            }

            int numCircuits = zone.GetNumLightingCircuits();
            if (numCircuits >= MraDevice.LightingControl.LightingZone.MaxCircuitsPerZone)
            {
                DisplayAlert("Zone Full", "A zone holds at most\n" + MraDevice.LightingControl.LightingZone.MaxCircuitsPerZone.ToString() + " circuits", "OK", " ");
                return;
            }

            // For example, a zone that holds 3 circuits gets circuit 4. The full-zone check above
            // keeps this number within MaxCircuitsPerZone.
            byte circuitNumber = (byte)(numCircuits + 1);
            string circuitName = CircuitNameEntry.Text;
            if (circuitName == null || circuitName.Length == 0)
            {
                circuitName = "Circuit " + circuitNumber.ToString();
            }

            zone.SetLightingCircuit(circuitName, MraDevice.GetNextUniqueId(), zone.Area, zoneId, circuitNumber, 0);
            zone.GetLightingCircuit(circuitNumber).SaveConfigToMRA();

            m_mraDevice.Lighting.LightingZones.SetLightingZonesHaveChanged();
            DiscoveryClient.GetInstance().SetDiscoveredDevicesHaveChanged();

            m_popped = true;
            Navigation.PopAsync();
        }
    }
}
