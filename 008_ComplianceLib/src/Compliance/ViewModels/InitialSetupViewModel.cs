/*
 * Drives the first-run setup screen. It shows the logo and offers three commands, one per
 * operating mode: device link, compliance and enforcer. Each command writes a debug log line and
 * loads the first install page for its mode into the page container. Open only forwards to the
 * base class.
 */
using Compliance.Interfaces;
using Xamarin.Forms;
using Compliance.Data;
using UIBits;
using Upgrades;
using ComplianceData;
using Compliance.ViewModels.Menu;

namespace Compliance.ViewModels
{
	public class InitialSetupViewModel: BaseViewModel
	{
        ImageSource _Logo;
        public ImageSource Logo
        {
            get
            {
                return _Logo;
            }
            set
            {
                SetProperty(ref _Logo, value);
            }
        }
        public Command SetupDeviceLink { get; set; }
        public Command SetupCompliance { get; set; }
        public Command SetupEnforcer { get; set; }

        public InitialSetupViewModel()
        {
            // The logo is fetched by its embedded resource name through ImageFactory when the
            // model is constructed.
            Logo = ImageFactory.Instance.GetImage("UIBits.Assets.logo_white.png");

            // The three commands differ only in their log text and the install page they load, and
            // none has a CanExecute predicate.
            SetupDeviceLink = new Command(
                () =>
                {
                    ComplianceDebug.Log.Debug("Setup Device Link");
                    _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<Views.InstallViews.DeviceLinkPage1>());
                });

            SetupCompliance = new Command(
                () =>
                {
                    ComplianceDebug.Log.Debug("Setup Compliance");
                    _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<Compliance.Views.InstallViews.CompliancePage1>());
                });

            SetupEnforcer = new Command(
                () =>
                {
                    ComplianceDebug.Log.Debug("Setup Enforcer");
                    _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<Compliance.Views.InstallViews.EnforcerPage0>());
                });

        }

        public override void Open(IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);

        }
    }
}
