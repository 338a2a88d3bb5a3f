/*
 * Starts bound to a new CalResult2 view model, but Open can swap in a view model passed as page
 * data and rebind the XAML to it.
 */
using Compliance.Interfaces;
using Compliance.ViewModels;
using ComplianceLib.ViewModels.CalAndBump;
using System;
using Xamarin.Forms;

namespace ComplianceLib.Views.CalAndBump
{
    public partial class CalResult : Xamarin.Forms.ContentView, IPage
    {
        /// <summary>
        /// Typed as the base class so that any BaseViewWithBackModel received as page data can be
        /// stored here.
        /// </summary>
        public BaseViewWithBackModel Model { get; set; }

        public CalResult()
        {
            InitializeComponent();
            Model = new ViewModels.CalAndBump.CalResult2();
            BindingContext = Model;
        }

        public void Close()
        {
            Model.Close();
        }

        public void Open(IPageContainer pageContainer, Object page_data)
        {
            // For null or non-model data, the constructor's model stays bound.
            if ((page_data != null) && (page_data is BaseViewWithBackModel))
            {
                Model = page_data as BaseViewWithBackModel;
                BindingContext = Model;
            }
            // An adopted model receives itself as page_data, and a later Close goes to that model.
            Model.Open(pageContainer, page_data);
        }

    }
}
