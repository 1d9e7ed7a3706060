using System.Net;
using System.Net.Sockets;
using Xamarin.Forms;

namespace MercuryApp
{
    /// <summary>
    /// Adds a device by its IPv4 address, for networks where discovery does not reach it.
    /// </summary>
    public partial class ManualAddDevicePage : ContentPage
    {
        private DeviceOverviewPage m_deviceOverviewPage;

        public ManualAddDevicePage(DeviceOverviewPage deviceOverviewPage)
        {
            InitializeComponent();

            ManualAddDevicePageStackLayout.BackgroundColor = Skinning.GetLightGreyBackgroundColour();
            AddressLabel.TextColor = Skinning.GetTextColour();
            AddressEntry.TextColor = Skinning.GetTextColour();

            m_deviceOverviewPage = deviceOverviewPage;
        }

        private void OnManualAddDeviceButton(object sender, System.EventArgs e)
        {
            // Four dotted numbers only: IPAddress.TryParse alone also takes forms such as "10.1".
            IPAddress address;
            string addressText = AddressEntry.Text;
            if (addressText == null || addressText.Split('.').Length != 4
                || !IPAddress.TryParse(addressText, out address) || address.AddressFamily != AddressFamily.InterNetwork)
            {
                DisplayAlert("Invalid Address", "Please enter the device's\nIP address, e.g. 192.168.1.20", "OK", " ");
                return;
            }

            // Created as DiscoveryClient does for a discovered device. The address stands in for the
            // MAC address, so the device stays distinct from others added without one.
            MraDevice mraDevice = new MraDevice(address);
            mraDevice.DiscoMacAddress = addressText;
            DiscoveryClient.GetInstance().AddDevice(mraDevice);
            mraDevice.GetDeviceDescription();
            mraDevice.Audio.GetChannelState();
            mraDevice.Lighting.GetDeviceLightingCfg();

            m_deviceOverviewPage.UpdateDeviceList();
            Navigation.PopAsync();
        }
    }
}
