/*
 * Shows health data by building a view model from the device and container and passing open and
 * close calls to it; the embedded sensor1 control is bound to the view model's own sensor1 part.
 */
using Compliance.Interfaces;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace SST1.Views
{
    public partial class HealthDataView : ContentView, IPage
    {
        public SST1.ViewModels.HealthDataViewModel Model { get; set; }

        public HealthDataView(ComplianceInterfaces.IDevice device, object container)
        {
            InitializeComponent();
            this.Model = new SST1.ViewModels.HealthDataViewModel(device, container);
            this.sensor1.Model = Model.sensor1;
            // Giving sensor1 its own binding context keeps it from inheriting the whole page model
            // set on the next line.
            this.sensor1.BindingContext = this.sensor1.Model; 
            this.BindingContext = Model;
        }

        public void Close() { Model.Close(); }

        public void Open(IPageContainer pageContainer, object page_data)
        {
            Model.Open(pageContainer, page_data);
        } 
    }
}
