/*
 * Alarm item view that only builds its controls and sets no binding context itself.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ComplianceLib.Views.Enforcer
{
    public partial class EnforcerAlarmItemView : ContentView
    {
        public EnforcerAlarmItemView()
        {
            this.InitializeComponent();
        }
    }
}
