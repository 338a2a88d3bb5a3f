/*
 * Shows the firmware upgrade screen as an IPage view that builds and binds its own upgrade view
 * model. Open and Close are forwarded to that model. The view and its view model share the name
 * FirmwareUpgrade, so the model type is always written with its full namespace.
 */
using ComplianceLib.ViewModels.Upgrader;
using Compliance.Interfaces;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ComplianceLib.Views.Upgrader
{
    /// <summary>
    /// Firmware upgrade view
    /// </summary>
    public partial class FirmwareUpgrade : ContentView, IPage
    {
        #region Properties

        /// <summary>
        /// View model
        /// </summary>
        public ComplianceLib.ViewModels.Upgrader.FirmwareUpgrade Model { get; set; }

        #endregion

        #region Construction

        /// <summary>
        /// Constructor
        /// </summary>
        public FirmwareUpgrade()
        {
            InitializeComponent();

            Model = new ComplianceLib.ViewModels.Upgrader.FirmwareUpgrade();
            // Binding is set once here, after the controls exist, and is never replaced.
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
            // Page data is handed to the model untouched; any checks on it are left to the model.
            Model.Open(pageContainer, page_data);
        }

        #endregion
    }
}
