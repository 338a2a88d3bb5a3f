/*
 * Hosts a XAML view whose bindings point at an AssignUser view model created once per view, and
 * passes the IPage Open and Close calls straight through to that model.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ComplianceLib.ViewModels.ComplianceModels;
using Compliance.Interfaces;

namespace ComplianceLib.Views.ComplianceViews
{
    public partial class AssignUser : ContentView, IPage
    {
        public ViewModels.ComplianceModels.AssignUser Model { get; set; }

        public AssignUser()
        {
            InitializeComponent();

            Model = new ComplianceLib.ViewModels.ComplianceModels.AssignUser();
            BindingContext = Model;
        }

        public void Close()
        {
            Model.Close();
        }

        /// <summary>
        /// pageContainer and page_data are handed on as given, with no checks here.
        /// </summary>
        public void Open(IPageContainer pageContainer, object page_data)
        {
            Model.Open(pageContainer, page_data);
        }
    }
}
