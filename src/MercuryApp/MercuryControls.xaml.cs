using System;
using Xamarin.Forms;
using XLabs.Forms.Controls;

namespace MercuryApp
{
    public partial class EditableTextView : ContentView
    {
        private PopupLayout m_popupLayout;
        private Action<Object, String> m_callbackFn;
        private Object m_callbackFnArg;

        public static void EditText(ContentPage contentPage, String headingText, String origText, Action<Object, String> callbackFn, Object callbackFnArg)
        {
            // The page's content has to be a PopupLayout; otherwise this is null and the size
            // lines below throw.
            PopupLayout popupLayout = contentPage.Content as PopupLayout;
            EditableTextView editableTextView = new EditableTextView(popupLayout, headingText, origText, callbackFn, callbackFnArg);

            // Position the dialog
            editableTextView.HorizontalOptions = LayoutOptions.Center;
            editableTextView.VerticalOptions = LayoutOptions.Start;
            editableTextView.BackgroundColor = Skinning.GetLightGreyBackgroundColour();

            // Force the dialog to be 30% of the page height and 80% of its width
            editableTextView.HeightRequest = popupLayout.Height * 0.30;
            editableTextView.WidthRequest = popupLayout.Width * 0.8;

            // Pop the dialog up
            popupLayout.ShowPopup(editableTextView);
        }

        /// <summary>
        /// Constructor
        /// </summary>
        private EditableTextView(PopupLayout popupLayout, String headingText, String origText, Action<Object, String> callbackFn, Object callbackFnArg)
        {
            // Keep hold of the parent PopupLayout
            m_popupLayout = popupLayout;
            m_callbackFn = callbackFn;
            m_callbackFnArg = callbackFnArg;

            // Initialise the components
            InitializeComponent();

            // Set the background and border colours
            this.OuterMainFrame.BackgroundColor = Skinning.GetTextColour();
            this.InnerMainFrame.BackgroundColor = Skinning.GetLightGreyBackgroundColour();

            // Set the heading text
            this.dlgHeadingText.Text = headingText;
            this.dlgHeadingText.TextColor = Skinning.GetTextColour();

            // Set the text and text colour of the entry box
            this.dlgTextEntry.Text = origText;
            this.dlgTextEntry.TextColor = Skinning.GetTextColour();
        }

        private void OnOkButton(object sender, EventArgs e)
        {
            String newText = this.dlgTextEntry.Text;

            // Pass back the new value
            m_callbackFn(m_callbackFnArg, newText);

            m_popupLayout.DismissPopup();
        }
    }
}
