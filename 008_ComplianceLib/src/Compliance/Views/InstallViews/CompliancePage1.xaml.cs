/*
 * First compliance-setup wizard page behind IPage; its only state is Model, and every request
 * reaches CompliancePage1ViewModel unchanged.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Syncfusion.SfDataGrid.XForms;

using Compliance.Interfaces;
using Compliance.ViewModels.InstallViewModels;
using System.Timers;
using Xamarin.Essentials;

namespace Compliance.Views.InstallViews
{
  public partial class CompliancePage1 : ContentView, IPage
  {
    #region INTERFACE_MEMBERS

    public CompliancePage1ViewModel Model
    {
      get; set;
    }
    #endregion

    public CompliancePage1()
    {
      InitializeComponent();
      Model = new CompliancePage1ViewModel();
      // The context is taken from Model only here, so replacing Model later leaves the bindings on
      // the old instance.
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
