/*
 * Fixed colours and named label font sizes shared by the pages, so they all use one look.
 */
using Xamarin.Forms;

namespace MercuryApp
{
    class Skinning
    {
        /// <summary>
        /// Gets Text Color
        /// </summary>
        public static Color GetTextColour()
        {
            // This is the same RGB value as the selected-button colour, so text and selected
            // buttons match.
            return Color.FromRgb(103, 58, 183);
        }

        /// <summary>
        /// Gets Selected Button Background Colour
        /// </summary>
        public static Color GetSelectedButtonBackgroundColour()
        {
            return Color.FromRgb(103, 58, 183);
        }

        public static Color GetMenuBackroundColour()
        {
            // Used as the highlight for the selected device card.
            return Color.FromRgb(209, 196, 233);
        }

        public static Color GetLightGreyBackgroundColour()
        {
            return Color.FromRgb(238, 238, 238);
        }

        public static Color GetUnselectedButtonBackgroundColour()
        {
            return Color.FromRgb(128, 128, 128);
        }

        public static double GetLargeFontSize()
        {
            // Device.GetNamedSize returns a size for each platform, so these values differ between
            // iOS and Android.
            return Device.GetNamedSize(NamedSize.Large, typeof(Label));
        }

        public static double GetSmallFontSize()
        {
            return Device.GetNamedSize(NamedSize.Small, typeof(Label));
        }

        public static double GetVerySmallFontSize()
        {
            return Device.GetNamedSize(NamedSize.Micro, typeof(Label));
        }
    }
}
