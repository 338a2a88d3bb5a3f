/*
 * Start-up splash screen behind the IPage contract; it holds no logic itself, so all behaviour
 * comes from SplashViewModel.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Compliance.Interfaces;
using Compliance.ViewModels;
using Xamarin.Essentials;

namespace Compliance.Views
{
  public partial class SplashView : ContentView, IPage
  {
    #region INTERFACE_MEMBERS

    public ViewModels.SplashViewModel Model
    {
      get; set;
    }
    #endregion

    public SplashView()
    {
      InitializeComponent();

      Model = new SplashViewModel();

      // Bound only once, so a later assignment to Model is not seen by the XAML bindings.
      BindingContext = Model;

    }

    public void Open(IPageContainer pageContainer, object page_data)
    {
      // Both arguments reach the model unchanged; a Model set to null after construction makes
      // this throw NullReferenceException.
      Model.Open(pageContainer, page_data);
    }

    public void Close()
    {
      Model.Close();
    }

  }
}
