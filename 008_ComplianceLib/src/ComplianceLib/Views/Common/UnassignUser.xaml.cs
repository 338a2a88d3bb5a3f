/*
 * Hosts the unassign layout as an IPage bound to its own view model, to which Open and Close
 * forward their calls unchanged.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Compliance.Interfaces;

namespace ComplianceLib.Views.Common
{
    public partial class UnassignUser : ContentView, IPage
    {
        /// <summary>
        /// Qualified in full because this view class is also named UnassignUser.
        /// </summary>
        public ComplianceLib.ViewModels.Common.UnassignUser Model { get; set; }

        public UnassignUser()
        {
            InitializeComponent();
            Model = new ComplianceLib.ViewModels.Common.UnassignUser();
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
