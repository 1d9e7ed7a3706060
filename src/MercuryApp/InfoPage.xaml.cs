/*
 * Sets up the Info page once, at construction: the background, the text colours and the large font
 * of the name all come from Skinning, and the version label shows App.AppVersion after "Version ".
 */
using Xamarin.Forms;

namespace MercuryApp
{
    /// <summary>
    /// Shows the app's name and version (menu Info).
    /// </summary>
    public partial class InfoPage : ContentPage
    {
        public InfoPage()
        {
            InitializeComponent();

            InfoPageStackLayout.BackgroundColor = Skinning.GetLightGreyBackgroundColour();
            AppNameLabel.TextColor = Skinning.GetTextColour();
            AppNameLabel.FontSize = Skinning.GetLargeFontSize();
            VersionLabel.TextColor = Skinning.GetTextColour();
            VersionLabel.Text = "Version " + App.AppVersion;
        }
    }
}
