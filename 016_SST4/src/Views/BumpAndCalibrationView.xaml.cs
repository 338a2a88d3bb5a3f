/*
 * Page that builds its BumpAndCalibrationViewModel from the device and container and uses it as
 * the binding context. Open and Close pass straight through to the model, so the page holds no
 * state of its own.
 */
using System.Reactive.Linq;
using CommonDevice.Views;
using SST4.Comms;
using SST4.ViewModels;
using Compliance.Interfaces;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Language.ResX;
using ComplianceInterfaces;


namespace SST4.Views
{
    public partial class BumpAndCalibrationView : ContentView, IPage
    {
        public BumpAndCalibrationViewModel Model { get; set; }

        public BumpAndCalibrationView(IDevice device, object container)
        {
            InitializeComponent();
            Model = new BumpAndCalibrationViewModel(device, container);
            // Each of the four sensor editors binds to its own sensor value object rather than to
            // the whole model.
            edtSensor0.BindingContext = Model.Sensor0Value;
            edtSensor1.BindingContext = Model.Sensor1Value;
            edtSensor2.BindingContext = Model.Sensor2Value;
            edtSensor3.BindingContext = Model.Sensor3Value;
            BindingContext = Model;
        }


        public void Close()
        {
            Model.Close();
        }

        public void Open(IPageContainer pageContainer, object page_data)
        {
            Model.Open(pageContainer, page_data);
        }
    }
}
