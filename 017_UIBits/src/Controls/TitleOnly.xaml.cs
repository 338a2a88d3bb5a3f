/*
 * Loads the title-only bar's layout from markup and adds no behavior.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace UIBits.Controls
{
    public partial class TitleOnly : ContentView
    {
        public TitleOnly()
        {
            InitializeComponent();
        }
    }
}
