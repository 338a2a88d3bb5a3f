/*
 * Hosts the XAML layout as an IPage that binds to one view model built in the constructor and
 * passes Open and Close straight to it.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Compliance.Interfaces;

namespace ComplianceLib.Views.Common
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Hibernate : ContentView, IPage
    {
        /// <summary>
        /// Qualified in full because this view class is also named Hibernate.
        /// </summary>
        public ComplianceLib.ViewModels.Common.Hibernate Model { get; set; }

        public Hibernate()
        {
            InitializeComponent();
            Model = new ComplianceLib.ViewModels.Common.Hibernate();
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
