/*
 * Page for function settings that creates a FunctionSettingsViewModel for the given device and
 * container and binds the page to it. Open and Close pass straight through to the model.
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
    public partial class FunctionSettingsView : ContentView, IPage
    {

        public FunctionSettingsViewModel Model { get; set; }

        public FunctionSettingsView(IDevice device, object container)
        {
            InitializeComponent();
            Model = new FunctionSettingsViewModel(device, container);
            BindingContext = Model;
        }

        public void Close()
        {
            Model.Close();
        }

        public void Open(IPageContainer pageContainer, object page_data)
        {
            Model.Open(pageContainer,page_data);
        }
    }
}
