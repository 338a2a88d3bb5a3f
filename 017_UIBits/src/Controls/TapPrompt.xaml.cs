/*
 * Loads the tap prompt's layout from markup and adds no behavior.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace UIBits.Controls
{
    public partial class TapPrompt : ContentView
    {
        public TapPrompt()
        {
            InitializeComponent();
        }
    }
}
