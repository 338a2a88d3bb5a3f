/*
 * Hosts the alarm panel and builds its markup-defined layout when constructed.
 */
using Xamarin.Forms;

namespace ComplianceLib.Views.Enforcer
{
    public partial class AlarmView : ContentView
    {
        public AlarmView()
        {
            InitializeComponent();
        }
    }
}
