/*
 * A back and an exit button, bound to the page view model's BackImage/Back and ExitImage/Exit.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace UIBits.Controls
{
    public partial class BackAndExit : ContentView
    {
        public BackAndExit()
        {
            InitializeComponent();
        }
    }
}
