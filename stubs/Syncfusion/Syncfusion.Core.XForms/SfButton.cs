// Stand-in for the Syncfusion button (SfButton): a Xamarin.Forms Button, so Button styles apply, that also takes a Content view.
using Xamarin.Forms;

namespace Syncfusion.XForms.Buttons
{
    /// <summary>
    /// Shows its Text and ImageSource and runs Command with CommandParameter when clicked, as a
    /// Button does.
    /// </summary>
    public class SfButton : Button
    {
        /// <summary>Kept as given; a Button cannot hold a view, so it shows Text and ImageSource instead.</summary>
        public View Content { get; set; }
    }
}
