/*
 * Builds a list cell that shows an image and a label side by side, bound to the item's ItemImage
 * and ItemText properties.
 */
using Xamarin.Forms;

namespace MercuryApp
{
    class NavMenuCell : ViewCell
    {
        public NavMenuCell()
        {
            var image = new Image();
            // Bindings resolve against the cell's BindingContext, so an item lacking these
            // properties shows nothing.
            image.SetBinding(Image.SourceProperty, "ItemImage");

            var label = new Label
            {
                TextColor = Skinning.GetTextColour(),
                FontSize = Skinning.GetLargeFontSize()
            };
            label.SetBinding(Label.TextProperty, "ItemText");

            View = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 10,
                Padding = 5,
                Children = { image, label }
            };
        }
    }
}
