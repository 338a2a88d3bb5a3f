/*
 * Hosts the menu password page: the constructor builds its view model, hands the view model's
 * Password object to the Password child control, and binds the page to the view model, which
 * receives the IPage Open and Close calls.
 */
using Compliance.Interfaces;
using Compliance.ViewModels;
using System;
using Xamarin.Forms;

namespace ComplianceLib.Views.Menu
{
    public partial class MenuPassword : ContentView, IPage
    {
        Compliance.ViewModels.Menu.MenuPasswordViewModel Model
        {
            get;
            set;
        }

        public MenuPassword()
        {
            InitializeComponent();
            Model = new Compliance.ViewModels.Menu.MenuPasswordViewModel();
            // The child control gets the same Password object that the view model holds, so both
            // work on one instance.
            Password.Model = Model.Password;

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
