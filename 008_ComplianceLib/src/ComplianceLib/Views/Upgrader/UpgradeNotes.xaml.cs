/*
 * Hosts the upgrade notes page: the constructor creates the upgrade notes view model and binds the
 * page to it, and Open and Close pass the page container and page data on to that view model.
 */
using Compliance.Interfaces;
using Compliance.ViewModels;
using Syncfusion.SfPdfViewer.XForms;
using System;
using Xamarin.Forms;

namespace ComplianceLib.Views.Upgrader
{
    public partial class UpgradeNotes : ContentView, IPage
    {
        public ViewModels.Upgrader.UpgradeNotes Model
        {
            get;
            set;
        }

        public UpgradeNotes()
        {
            InitializeComponent();
            Model = new ViewModels.Upgrader.UpgradeNotes();

            BindingContext = Model;
        }

        public void Close()
        {
            Model.Close();
        }

        public void Open(IPageContainer pageContainer, Object page_data)
        {
            Model.Open(pageContainer, page_data);
        }
    }
}
