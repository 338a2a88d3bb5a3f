/*
 * Stands in for a menu option that has no screen yet. It is an IPage view bound to an
 * UnimplementedMenuOptionViewModel it creates itself, and Open and Close forward to that model.
 * This lets the menu open such options like any other page.
 */
using Compliance.Interfaces;
using ComplianceLib.ViewModels.Menu;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ComplianceLib.Views.Menu
{
    /// <summary>
    /// Unimplemented menu option view
    /// </summary>
    public partial class UnimplementedMenuOption : ContentView, IPage
    {
        #region Properties

        /// <summary>
        /// View model
        /// </summary>
        UnimplementedMenuOptionViewModel Model { get; set; }

        #endregion

        #region Construction

        /// <summary>
        /// Constructor
        /// </summary>
        public UnimplementedMenuOption()
        {
            InitializeComponent();

            Model = new UnimplementedMenuOptionViewModel();
            // Assigning the model as BindingContext after InitializeComponent makes it the binding
            // source for every control the XAML declared.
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
            // Forwards both arguments unchanged, so a null container or data reaches the model as
            // is.
            Model.Open(pageContainer, page_data);
        }

        #endregion
    }
}
