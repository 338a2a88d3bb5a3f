/*
 * Loads the title bar with back button from markup and adds no behavior.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace UIBits.Controls
{
    public partial class TitleWithBack : ContentView
    {
        public TitleWithBack()
        {
            InitializeComponent();
        }
    }
}
