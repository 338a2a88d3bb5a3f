/*
 * Hosts the application settings screen as an IPage view bound to an ApplicationSettingsViewModel
 * it creates itself. Open and Close forward to that model, which is the view's only link to the
 * page container.
 */
using Compliance.Interfaces;
using Compliance.ViewModels;
using Xamarin.Forms;

namespace ComplianceLib.Views
{
    /// <summary>
    /// Application settings view
    /// </summary>
    public partial class ApplicationSettingsView : ContentView, IPage
    {
        #region Properties

        /// <summary>
        /// View model
        /// </summary>
        ApplicationSettingsViewModel Model { get; set; }

        #endregion

        #region Construction

        /// <summary>
        /// Constructor
        /// </summary>
        public ApplicationSettingsView()
        {
            InitializeComponent();

            Model = new ApplicationSettingsViewModel();
            // Setting BindingContext after InitializeComponent lets it flow down to every child
            // control declared in the XAML.
            BindingContext = Model;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Close the view
        /// </summary>
        public void Close()
        {
            Model.Close();
        }

        /// <summary>
        /// Open the view
        /// </summary>
        /// <param name="pageContainer">Page container</param>
        /// <param name="page_data">Page data</param>
        public void Open(IPageContainer pageContainer, object page_data)
        {
            Model.Open(pageContainer, page_data);
        }

        #endregion
    }
}
