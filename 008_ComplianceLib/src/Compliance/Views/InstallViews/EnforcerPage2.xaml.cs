/*
 * Second enforcement wizard page behind IPage; EnforcerPage2ViewModel holds all behaviour and
 * receives open and close requests unaltered.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Syncfusion.SfDataGrid.XForms;

using Compliance.Interfaces;
using Compliance.ViewModels.InstallViewModels;

namespace Compliance.Views.InstallViews
{
  public partial class EnforcerPage2 : ContentView, IPage
  {
    #region INTERFACE_MEMBERS

    public EnforcerPage2ViewModel Model
    {
      get; set;
    }
    #endregion

    public EnforcerPage2()
    {
      InitializeComponent();
      Model = new EnforcerPage2ViewModel();
      // Set only in the constructor, so swapping Model afterwards would leave the bindings on the
      // first instance.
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
