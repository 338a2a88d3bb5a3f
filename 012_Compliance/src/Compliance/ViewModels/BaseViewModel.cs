/*
 * Common view-model base for screens: it keeps the page container passed to Open, exposes the
 * header images, title and busy flag, and returns the app to its home screen. LoadHomeView picks
 * the start page from the configured device type and the sensor state, then asks the container to
 * show that page on the main thread. Open must run before LoadHomeView, because LoadHomeView uses
 * the container that Open stores.
 */
namespace Compliance.ViewModels
{
	using Compliance.Interfaces;
	using Xamarin.Forms;

	public class BaseViewModel : BaseModel
    {
		/// <summary>
		/// Set only by Open and null until then; LoadHomeView and the menu command both read it.
		/// </summary>
		protected IPageContainer _pageContainer;

		public Command Exit { get; set; }
        public Command Back { get; set; }

        string title = string.Empty;
        bool isBusy = false;

        private ImageSource _ExitImage;
        private ImageSource _BackImage;
        private ImageSource _LogoImage;
        public BaseViewModel ()
        {
            ExitImage = UIBits.ImageFactory.Instance.GetImage ("UIBits.Assets.Exit-with-arrow.png");
            BackImage = UIBits.ImageFactory.Instance.GetImage ("UIBits.Assets.Return-arrow.png");
        }

		/// <summary>
		/// Overrides should call base so that the container is stored; page_data is not used here.
		/// </summary>
		public virtual void Open(IPageContainer pageContainer, object page_data)
		{
			_pageContainer = pageContainer;
		}

		public virtual void Close()
		{

		}

		public bool IsBusy
        {
            get { return isBusy; }
            set
            {
                SetProperty(ref isBusy, value);
                Xamarin.Essentials.MainThread.BeginInvokeOnMainThread(() =>
                {
                    Xamarin.Essentials.DeviceDisplay.KeepScreenOn = value;
                });
            }
        }

        public string Title
        {
            get { return title; }
            set { SetProperty(ref title, value); }
        }

        public ImageSource ExitImage
        {
            get { return _ExitImage; }
            set
            {
                SetProperty(ref _ExitImage, value);
            }
        }
        public ImageSource BackImage
        {
            get { return _BackImage; }
            set
            {
                SetProperty(ref _BackImage, value);
            }
        }

        public ImageSource LogoImage
        {
            get
            {
                // Loaded on the first read and cached after that; there is no setter, so this
                // property never raises PropertyChanged.
                if (_LogoImage == null)
                    _LogoImage = UIBits.ImageFactory.Instance.GetImage("UIBits.Assets.logo_white.png");
                return _LogoImage;
            }
        }

        public void LoadHomeView(bool clear_access_level = true)
        {
            // By default the access level is reset to none and the database is backed up before
            // leaving, so the home screen opens without elevated access.
            if (clear_access_level)
            {
                ComplianceData.Globals.AccessLevel = ComplianceData.Password.PasswordUses.None;
                Compliance.Data.Database.Instance.BackupDatabase();
            }

            Device.BeginInvokeOnMainThread(() =>
            {
                ContentView view;
                // An undefined device type sends the user to the mode chooser instead of the home
                // view; DeviceLink and Compliance have their own home views.
                if (ComplianceData.Globals.DeviceType == -1)
                {
                    view = Compliance.Views.InitialSetupView.create();
                }
                else if (ComplianceData.Globals.DeviceType == 0)
                {
                    view = PageFactory.Instance.GetView("Compliance.Views.DeviceLink.HomeView");
                }
                else if (ComplianceData.Globals.DeviceType == 1)
                {
                    view = PageFactory.Instance.GetView("Compliance.Views.ComplianceMode.HomeView");
                }
                else
                {
                    USBComms.PingEnforcer.Instance.Start();
                    DependencyService.Get<NFCComms.IST25Communicator>(DependencyFetchTarget.GlobalInstance);
                    // When the lid state is set and the current gas test is valid, the gas test
                    // view is loaded for the current device and the lambda returns early; in every
                    // other case the home view is loaded.
                    if (USBComms.PingEnforcer.Instance.SensorState.State.Lid)
                    {
                        // if there is a valid gas test then go straight to the gas test view
                        if (CommonDevice.Globals.CurrentGasTest?.Valid ?? false)
                        {
                            _pageContainer.LoadContent((ContentView)PageFactory.Instance.GetView("ComplianceLib.Views.CalAndBump.GasTest"), CommonDevice.Globals.CurrentDevice, false);
                            return;
                        }
                    }

                    view = (ContentView)PageFactory.Instance.GetView("Compliance.Views.Enforcer.HomeView");
                }
                _pageContainer.LoadContent(view);
            });
        }
    }
}
