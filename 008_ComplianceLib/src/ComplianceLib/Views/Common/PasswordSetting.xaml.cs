/*
 * Hosts a password settings panel whose view model owns six password sub-models. The constructor
 * hands each sub-model to its matching child control and binds the panel to the view model, and
 * Open and Close pass straight through to that view model.
 */
using Compliance.Interfaces;
using ComplianceLib.ViewModels.Common;


using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace ComplianceLib.Views.Common
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PasswordSetting : ContentView, IPage
    {

        public ViewModels.Common.PasswordSetting Model { get; set; }


        public PasswordSetting()
        {
            InitializeComponent();
            this.Model = new ViewModels.Common.PasswordSetting();

            // These assignments must follow the line above, since Model is null until it is
            // created there.
            this.CurrentPassword.Model = Model.CurrentPassword;
            this.AdminPassword.Model = Model.AdminPassword;
            this.ServicePassword.Model = Model.ServicePassword;
            this.FactoryPassword.Model = Model.FactoryPassword;
            this.UserPassword.Model = Model.UserPassword;
            this.SetupPassword.Model = Model.SetupPassword;


            this.BindingContext = Model;
        }

        public void Open(IPageContainer pageContainer, object page_data)
        {
            Model.Open(pageContainer, page_data);
        }

        public void Close()
        {
            Model.Close();
        }

    }

}
