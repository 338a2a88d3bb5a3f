/*
 * Code-behind for the bump and calibration page: it creates a BumpAndCalibrationViewModel, binds
 * two sensor entry controls to that model's sensor values and the rest of the page to the model,
 * and forwards the page's Open and Close calls to the model.
 */
using System;
using PDMPRO.ViewModels;
using Compliance.Interfaces;
using Xamarin.Forms.Xaml;
using Xamarin.Forms;

namespace PDMPRO.Views
{
    public partial class BumpAndCalibrationView : ContentView, IPage
    {
        public BumpAndCalibrationViewModel Model { get; set; }

        public BumpAndCalibrationView(ComplianceInterfaces.IDevice device, Object container)
        {
            // This must run first, because it creates edtSensor0 and edtSensor1 from the XAML.
            InitializeComponent();
            Model = new BumpAndCalibrationViewModel(device, container);
            edtSensor0.BindingContext = Model.Sensor0Value;
            edtSensor1.BindingContext = Model.Sensor1Value;
            BindingContext = Model;
        }

        #region IPage implementation

        public void Close()
        {
            Model.Close();
        }

        public void Open(IPageContainer pageContainer, object page_data)
        {
            Model.Open(pageContainer, page_data);
        }

        #endregion
    }
}
