/*
 * Page for health data that creates a HealthDataViewModel and hands each of its four sensor
 * sub-models to a matching child control. Open and Close pass straight through to the model.
 */
using System.Reactive.Linq;
using SST4.Comms;
using SST4.ViewModels;
using Compliance.Interfaces;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Language.ResX;
using ComplianceInterfaces;

namespace SST4.Views
{
    public partial class HealthDataView : ContentView, IPage
    {
        public HealthDataViewModel Model { get; set; }

        public HealthDataView(IDevice device, object container)
        {
            InitializeComponent();
            Model = new HealthDataViewModel(device, container);
            // Each child control gets both its Model and its binding context from the same sensor
            // sub-model, so its bindings resolve against that sensor and not the page model.
            sensor1.Model = Model.sensor1;
            sensor1.BindingContext = sensor1.Model;
            sensor2.Model = Model.sensor2;
            sensor2.BindingContext = sensor2.Model;
            sensor3.Model = Model.sensor3;
            sensor3.BindingContext = sensor3.Model;
            sensor4.Model = Model.sensor4;
            sensor4.BindingContext = sensor4.Model;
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
