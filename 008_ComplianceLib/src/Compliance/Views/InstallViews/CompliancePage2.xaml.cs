/*
 * Second compliance-setup wizard page behind IPage; it adds nothing to CompliancePage2ViewModel,
 * which receives the container and page data as given.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Syncfusion.SfDataGrid.XForms;

using Compliance.Interfaces;
using Compliance.ViewModels.InstallViewModels;

namespace Compliance.Views.InstallViews
{
  public partial class CompliancePage2 : ContentView, IPage
  {
    #region INTERFACE_MEMBERS

    public CompliancePage2ViewModel Model
    {
      get; set;
    }
    #endregion

    public CompliancePage2()
    {
      // The XAML elements are created here, before the context is set, and then inherit it from
      // this view.
      InitializeComponent();
      Model = new CompliancePage2ViewModel();
      BindingContext = Model;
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
