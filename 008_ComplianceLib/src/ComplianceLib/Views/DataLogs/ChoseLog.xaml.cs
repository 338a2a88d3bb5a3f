/*
 * Data-log chooser screen that creates its view model, makes it the binding source for its
 * controls, and hands opening and closing, including the page data, to it unchanged.
 */
using Xamarin.Forms.Xaml;
using UIBits;
using Compliance.ViewModels;
using Xamarin.Forms;
using ComplianceData;
using ComplianceLib;
using ComplianceLib.ViewModels.DataLogs;
using Compliance.Interfaces;

namespace ComplianceLib.Views.DataLogs
{
    public partial class ChoseLog : ContentView, IPage
    {
        public ComplianceLib.ViewModels.DataLogs.ChoseLog Model { get; set; }

        public ChoseLog()
        {
            this.InitializeComponent();

            Model = new ComplianceLib.ViewModels.DataLogs.ChoseLog();

            this.BindingContext = Model;
        }

        public void Close()
        {
            Model.Close();
        }

        public void Open(IPageContainer pageContainer, object page_data)
        {
            // page_data is passed through without checks, so handling of null rests with the
            // model.
            Model.Open(pageContainer, page_data);
        }
    }
}
