/*
 * Shows a fresh-air check and four bottle checks, each in its own child control fed by a part of
 * one BottleCheck view model; the whole view binds to that model and hands the IPage Open and
 * Close calls to it.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using ComplianceLib.ViewModels.CalAndBump;
using CommonDevice;
using CommonComms;
using Compliance.ViewModels;
using Compliance.Interfaces;
using ComplianceDebug;
using DeviceFactory;
using USBComms;
using Serilog;
using ComplianceData;

namespace ComplianceLib.Views.CalAndBump
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BottleCheck : ContentView, IPage
    {
        public BottleCheck()
        {
            InitializeComponent();
            Model = new ComplianceLib.ViewModels.CalAndBump.BottleCheck();

            // Named children exist only after InitializeComponent; the model must expose at least
            // four BottleStates here, one each for bottle1 to bottle4, or the indexing throws.
            freshair.Model = Model.FreshAirState;
            bottle1.Model = Model.BottleStates[0];
            bottle2.Model = Model.BottleStates[1];
            bottle3.Model = Model.BottleStates[2];
            bottle4.Model = Model.BottleStates[3];
            this.BindingContext = Model;
        }

        public ComplianceLib.ViewModels.CalAndBump.BottleCheck Model { get; set; }

        #region IPage

        public void Close()
        {
            Model.Close();
        }

        public void Open(IPageContainer pageContainer, object page_data)
        {
            Model.Open(pageContainer, page_data);
        }

        #endregion IPage
    }
}
