/*
 * Hosts the setting files panel: the constructor creates a SettingFilesViewModel and makes it the
 * binding context, and Open and Close forward to it.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Compliance.Interfaces;
using Compliance.ViewModels.Common;

namespace ComplianceLib.Views.Common
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingFiles : ContentView, IPage
    {

        public SettingFilesViewModel Model { get; set; }


        public SettingFiles()
        {

            InitializeComponent();

            this.Model = new SettingFilesViewModel();

            this.BindingContext = Model;
        }



        public void Open(IPageContainer pageContainer, object page_data)
        {

            // The container and page data pass through unchanged; any handling happens in the view
            // model.
            Model.Open(pageContainer, page_data);

        }

        public void Close()
        {
            Model.Close();
        }
    }

}
