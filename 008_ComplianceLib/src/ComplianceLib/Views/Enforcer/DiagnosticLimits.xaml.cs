/*
 * Diagnostic limit settings screen that builds its controls, binds them to a new view model and
 * forwards opening, closing and saving to that model unchanged, so all loading and storing of
 * limits happens in the model.
 */
using System;
using Compliance.Interfaces;
using Compliance.ViewModels;
using ComplianceLib.ViewModels.Enforcer;
using UIBits;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ComplianceLib.Views.Enforcer
{
    public partial class DiagnosticLimits : ContentView, IPageWithSave
    {
        public ComplianceLib.ViewModels.Enforcer.DiagnosticLimits Model { get; set; }

        public DiagnosticLimits()
        {
            this.InitializeComponent();

            // The model is created after the controls exist, so the binding set next targets a
            // ready model.
            Model = new ComplianceLib.ViewModels.Enforcer.DiagnosticLimits();

            this.BindingContext = Model;
        }

        public void Close()
        {
            Model.Close();
        }

        public void Open(IPageContainer pageContainer, Object page_data)
        {
            Model.Open(pageContainer, page_data);
        }

        public void Save()
        {
            Model.Save();
        }
    }
}
