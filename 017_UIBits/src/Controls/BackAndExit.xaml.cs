/*
 * An empty content view that only loads its XAML layout.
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
