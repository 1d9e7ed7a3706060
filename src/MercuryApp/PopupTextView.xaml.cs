/*
 * Shows a message popup over a page whose content is an XLabs PopupLayout, and dismisses it when
 * OK is pressed. ShowPopupText builds and sizes the view, then shows it. The view keeps the layout
 * so the OK handler can dismiss the same popup.
 */
using System;

using Xamarin.Forms;
using XLabs.Forms.Controls;

namespace MercuryApp
{
    public partial class PopupTextView : ContentView
    {
        private PopupLayout m_popupLayout;

        public static void ShowPopupText(ContentPage contentPage, string mainText)
        {
            // The page's Content must be a PopupLayout; otherwise this is null and the sizing
            // below fails.
            var popupLayout = contentPage.Content as PopupLayout;

            var popupTextView = new PopupTextView(popupLayout, mainText);
            popupTextView.HorizontalOptions = LayoutOptions.Center;
            popupTextView.VerticalOptions = LayoutOptions.Start;
            popupTextView.BackgroundColor = Skinning.GetLightGreyBackgroundColour();
            // Sized from the layout's current size; for example, an 800×400 layout gives a 640×100
            // popup.
            popupTextView.HeightRequest = popupLayout.Height * 0.25;
            popupTextView.WidthRequest = popupLayout.Width * 0.8;

            popupLayout.ShowPopup(popupTextView);
        }

        private PopupTextView(PopupLayout popupLayout, string mainText)
        {
            m_popupLayout = popupLayout;

            // InitializeComponent creates the named XAML elements, so it must run before they are
            // used.
            InitializeComponent();

            OuterMainFrame.BackgroundColor = Skinning.GetTextColour();
            InnerMainFrame.BackgroundColor = Skinning.GetLightGreyBackgroundColour();

            dlgText.Text = mainText;
            dlgText.TextColor = Skinning.GetTextColour();
        }

        private void OnOkButton(object sender, EventArgs e)
        {
            m_popupLayout.DismissPopup();
        }
    }
}
