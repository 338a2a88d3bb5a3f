/*
 * Loads the title bar with menu from markup and adds no behavior.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace UIBits.Controls
{
    public partial class TitleWithMenu : ContentView
    {
        public TitleWithMenu()
        {
            InitializeComponent();
        }
    }
}
