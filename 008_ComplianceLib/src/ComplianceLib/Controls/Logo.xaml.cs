/*
 * A content view whose whole look comes from its XAML markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ComplianceLib.Controls
{
    public partial class Logo : ContentView
    {
        public Logo ()
        {
			InitializeComponent ();
        }
    }
}
