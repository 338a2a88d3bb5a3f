/*
 * Hosts the alarm panel, bound to its own view model, which handles opening and closing.
 */
using Compliance.Interfaces;
using Xamarin.Forms;

namespace ComplianceLib.Views.Enforcer
{
    public partial class AlarmView : ContentView, IPage
    {
        public ComplianceLib.ViewModels.Enforcer.AlarmView Model { get; set; }

        public AlarmView()
        {
            InitializeComponent();

            Model = new ComplianceLib.ViewModels.Enforcer.AlarmView();
            BindingContext = Model;
        }

        public void Open(IPageContainer pageContainer, object page_data)
        {
            Model.Open(pageContainer, page_data);
        }

        public void Close()
        {
            Model.Close();
        }
    }
}
