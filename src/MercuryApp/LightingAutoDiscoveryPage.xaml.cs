/*
 * Runs automatic lighting zone and circuit discovery on one device and lets the user keep or drop
 * the result. The start button hides itself and starts discovery, with guiUpdate as the progress
 * callback. Each callback posts label and progress-bar updates to the main thread, and the final
 * one shows the accept and reject buttons. Accept applies the zones and marks the device list
 * changed, while reject discards them, and both pop the page. Leaving the page always asks the
 * device to stop discovery.
 */
using System;
using Xamarin.Forms;
using ValnoZa.General;

namespace MercuryApp
{
    public partial class LightingAutoDiscoveryPage : ContentPage
    {
        private MraDevice m_mraDevice;

        public LightingAutoDiscoveryPage(MraDevice mraDevice)
        {
            InitializeComponent();

            // Set the background colour
            MainLayout.BackgroundColor = Skinning.GetLightGreyBackgroundColour();

            // Set the text colour
            InfoText.TextColor = Skinning.GetTextColour();
            // The status label starts hidden and is shown only while discovery runs.
            StatusText.TextColor = Skinning.GetTextColour();
            ZonesFound.TextColor = Skinning.GetTextColour();
            ZonesFound.FontSize = Skinning.GetLargeFontSize();
            CircuitsFound.TextColor = Skinning.GetTextColour();
            CircuitsFound.FontSize = Skinning.GetLargeFontSize();

            // The device whose lighting is discovered, accepted or rejected.
            m_mraDevice = mraDevice;
        }

        protected override void OnAppearing()
        {
        }

        protected override void OnDisappearing()
        {
            // This runs on any disappearance, including the pop after accept or reject, so
            // discovery is always asked to stop when the page leaves.
            m_mraDevice.Lighting.StopAutoZoneAndChannelDiscovery();
        }
    
        private void OnStartDiscoveryButton(object sender, EventArgs e)
        {
            // Disabling and hiding the button stops discovery from being started twice on this
            // page.
            StartDiscoveryButton.IsEnabled = false;
            StartDiscoveryButton.IsVisible = false;
            StatusText.IsVisible = true;

            // Start the process
            m_mraDevice.Lighting.StartAutoZoneAndChannelDiscovery(new Action<String, int, int, int, bool>(guiUpdate));
        }

        /// <summary>
        /// This may be called off the UI thread, so every view change is posted to the main thread.
        /// </summary>
        private void guiUpdate(String statusText, int numDiscoveredZones, int numDiscoveredCircuits, int progressPercent, bool finished)
        {
            // Make sure this is executed on the GUI thread or it will cause everything to freeze!
            Device.BeginInvokeOnMainThread(() =>
            {
                // ProgressBar takes 0 to 1, so a report of 45 becomes 0.45.
                float progressPercentFloat = progressPercent / 100f;
                DiscoveryProgress.Progress = progressPercentFloat;

                ZonesFound.Text = Utility.PluraliseNumString("Found " + numDiscoveredZones.ToString() + " Zone{0}", numDiscoveredZones);
                CircuitsFound.Text = Utility.PluraliseNumString("Found " + numDiscoveredCircuits.ToString() + " Circuit{0}", numDiscoveredCircuits);

                // The status text is reassigned only when it differs from the current text.
                if (StatusText.Text != statusText)
                {
                    StatusText.Text = statusText;
                }
            });

            // On the final report, the bar is reset to 0 after the last progress value has been
            // posted.
            if (finished)
            {
                // Blank out the progress bar
                Device.BeginInvokeOnMainThread(() =>
                {
                    DiscoveryProgress.Progress = 0;
                });

                HandleDiscoveryFinished();
            }
        }

        private void HandleDiscoveryFinished()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                StatusText.IsVisible = false;
                AcceptDiscoveryButton.IsVisible = true;
                RejectDiscoveryButton.IsVisible = true;
            });
        }

        private void OnAcceptDiscoveryButtonClicked(object sender, EventArgs e)
        {
            AcceptDiscovery();
        }

        private void OnRejectDiscoveryButtonClicked(object sender, EventArgs e)
        {
            RejectDiscovery();
        }

        private void AcceptDiscovery()
        {
            m_mraDevice.Lighting.AcceptDiscoveredZones();

            // Marking the list changed makes the overview page rebuild and show the new zone and
            // circuit counts.
            DiscoveryClient.GetInstance().SetDiscoveredDevicesHaveChanged();

            // Go back to previous page
            Navigation.PopAsync();
        }

        private void RejectDiscovery()
        {
            m_mraDevice.Lighting.RejectDiscoveredZones();

            // Go back to previous page
            Navigation.PopAsync();
        }
    }
}
