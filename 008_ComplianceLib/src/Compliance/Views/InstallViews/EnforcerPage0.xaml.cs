/*
 * Hosts the first enforcer install page. The constructor hands the model's password entry model to
 * the Password control before setting the binding context, and Open and Close forward straight to
 * the model.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Compliance.Views.InstallViews
{
    public partial class EnforcerPage0 : ContentView,Interfaces.IPage
    {
        public Compliance.ViewModels.InstallViewModels.EnforcerPage0ViewModel Model { get; set; }
        public EnforcerPage0()
        {
            InitializeComponent();
            Model = new ViewModels.InstallViewModels.EnforcerPage0ViewModel();
            // The control and the view model share one PasswordEntryModel instance.
            Password.Model = Model.Password;
            BindingContext = Model;
        }
	    public void Open(Interfaces.IPageContainer pageContainer, object page_data)
		{
            Model.Open(pageContainer, page_data);
	    }
        public void Close()
        {
            Model.Close();
        }
    }
}
