/*
 * Shows the about content as an IPage view that creates its own AboutViewModel and uses it as the
 * binding source. Opening and closing are passed straight to that model.
 */
using ComplianceLib.ViewModels;
using Compliance.Interfaces;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ComplianceLib.Views
{
    /// <summary>
    /// About view
    /// </summary>
    public partial class AboutView : ContentView, IPage
    {
        /// <summary>
        /// View model
        /// </summary>
        public AboutViewModel Model { get; set; }

        #region Construction

        /// <summary>
        /// Constructor
        /// </summary>
        public AboutView()
        {
            InitializeComponent();

            // The model is created after InitializeComponent and before BindingContext is set, so
            // the XAML-built controls exist and bind to a non-null model.
            Model = new AboutViewModel();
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
            // Passes the container and page data on unchanged; the view itself keeps neither.
            Model.Open(pageContainer, page_data);
        }

        #endregion
    }
}
