// Stands in for Rg.Plugins.Popup (the popup page).
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
    /// <summary>
    /// A page shown on the popup stack, over the app's own pages.
    /// </summary>
    public class PopupPage : ContentPage
    {
    }
}
