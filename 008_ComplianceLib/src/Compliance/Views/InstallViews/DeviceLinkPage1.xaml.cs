/*
 * First device-linking wizard page behind IPage; DeviceLinkPage1ViewModel carries all state and
 * logic, and this view only relays calls to it.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Syncfusion.SfDataGrid.XForms;

using Compliance.Interfaces;
using Compliance.ViewModels.InstallViewModels;

namespace Compliance.Views.InstallViews
{
  public partial class DeviceLinkPage1 : ContentView, IPage
  {
    #region INTERFACE_MEMBERS

    public DeviceLinkPage1ViewModel Model
    {
      get; set;
    }
    #endregion

    public DeviceLinkPage1()
    {
      InitializeComponent();
      Model = new DeviceLinkPage1ViewModel();
      BindingContext = Model;
    }

    public void Open(IPageContainer pageContainer, object page_data)
    {
      Model.Open(pageContainer, page_data);
    }

    /// <summary>
    /// Closing is left wholly to the model; the view keeps its BindingContext afterwards.
    /// </summary>
    public void Close()
    {
      Model.Close();
    }
  }
}
