/*
 * Panel whose compiled XAML shows a translated caption beside ModelName, read from the binding
 * context it inherits.
 */
using Xamarin.Forms;

namespace ComplianceLib.Views.Maintenance
{
	[Xamarin.Forms.Xaml.XamlCompilation(Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
	public partial class MaintenanceModel : ContentView
	{
		public MaintenanceModel()
		{
			InitializeComponent();
		}
	}
}
