/*
 * Second device-linking wizard page behind IPage; DeviceLinkPage2ViewModel does the work with the
 * container and page data exactly as passed.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Syncfusion.SfDataGrid.XForms;

using Compliance.Interfaces;
using Compliance.ViewModels.InstallViewModels;

namespace Compliance.Views.InstallViews
{
  public partial class DeviceLinkPage2 : ContentView, IPage
  {
    #region INTERFACE_MEMBERS

    public DeviceLinkPage2ViewModel Model
    {
      get; set;
    }
    #endregion

    public DeviceLinkPage2()
    {
      InitializeComponent();
      Model = new DeviceLinkPage2ViewModel();
      BindingContext = Model;
    }

    /// <summary>
    /// Model is not checked here; if it was set to null after construction, this call throws
    /// NullReferenceException.
    /// </summary>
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
