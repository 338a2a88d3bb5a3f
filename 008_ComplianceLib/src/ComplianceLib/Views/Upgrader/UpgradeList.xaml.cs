/*
 * Hosts the upgrade list page: the constructor creates the upgrade list view model and sets it as
 * the binding context, and the IPage Open and Close calls pass straight through to it.
 */
using Compliance.ViewModels;
using Compliance.Interfaces;
using Xamarin.Forms;
using System;

namespace ComplianceLib.Views.Upgrader
{
    public partial class UpgradeList : ContentView, IPage
    {
        public ViewModels.Upgrader.UpgradeList Model
        {
            get; set;
        }

        public UpgradeList()
        {
            InitializeComponent();
            Model = new ViewModels.Upgrader.UpgradeList();

            BindingContext = Model;
        }

        public void Open(IPageContainer pageContainer, Object page_data)
        {
            Model.Open(pageContainer, page_data);
        }

        public void Close()
        {
            Model.Close();
        }
    }
}
