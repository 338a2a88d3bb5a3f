/*
 * Code-behind for the compliance view, which pairs its view model with a ServerStatus child
 * element. Open opens ServerStatus, then the model, and then pokes ServerStatus. Close closes the
 * model first and ServerStatus second.
 */
using Compliance.Interfaces;
using Compliance.ViewModels;
using ComplianceLib.ViewModels.ComplianceModels;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ComplianceLib.Views.ComplianceViews
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ComplianceView : ContentView, IPage
    {
        /// <summary>
        /// Inside this class the bare name ComplianceView means the view itself, so the view-model
        /// type needs its full namespace.
        /// </summary>
        public ViewModels.ComplianceModels.ComplianceView Model { get; set; }

        public ComplianceView()
        {
            this.InitializeComponent();

            this.Model = new ViewModels.ComplianceModels.ComplianceView();

            this.BindingContext = this.Model;
        }

        public void Close()
        {
            this.Model.Close();

            this.ServerStatus.Close();
        }

        public void Open(IPageContainer pageContainer, Object page_data)
        {
            this.ServerStatus.Open(pageContainer, page_data);

            this.Model.Open(pageContainer, page_data);

            // Poke runs only after both ServerStatus and the model have been opened with the same
            // container and data.
            this.ServerStatus.Poke();
        }
    }
}
