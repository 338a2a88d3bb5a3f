/*
 * One row of the diagnostics list: a completed test's label, status lines and result.
 */
using Xamarin.Forms;

namespace ComplianceLib.Templates
{
    public partial class DiagnosticTestView : ContentView
    {
        public DiagnosticTestView()
        {
            InitializeComponent();
        }
    }
}
