/*
 * First enforcement wizard page behind IPage; EnforcerPage1ViewModel holds every behaviour, and
 * the view only forwards the IPage calls.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Syncfusion.SfDataGrid.XForms;

using Compliance.Interfaces;
using Compliance.ViewModels.InstallViewModels;

namespace Compliance.Views.InstallViews
{
  public partial class EnforcerPage1 : ContentView, IPage
  {
    #region INTERFACE_MEMBERS

    public EnforcerPage1ViewModel Model
    {
      get; set;
    }
    #endregion

    public EnforcerPage1()
    {
      InitializeComponent();

      Model = new EnforcerPage1ViewModel();

      // Child elements inherit this context, so their XAML bindings resolve against the model's
      // properties.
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
