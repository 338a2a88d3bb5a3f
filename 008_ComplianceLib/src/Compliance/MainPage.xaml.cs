/*
 * Hosts the app's single content area and one popup layer. LoadContent swaps the only child of the
 * grid `stck`: it closes the outgoing IPage and opens the incoming one. PopupContent,
 * SetPopupContent and PopdownContent drive a single SfPopupLayout, and _popupContent tracks the
 * view it currently holds. The constructor shows the splash view, asks PageFactory for the home
 * views, styles the popup and subscribes to device fault and lid-sensor events. PopdownContent and
 * SetPopupContent act on _popupContent, so PopupContent must have run before either of them.
 */
using System.CodeDom;
using Compliance.Views;
using Compliance.Interfaces;
using Compliance.Views.ComplianceMode;
using Compliance.Views.DeviceLink;
using Compliance.Views.InstallViews;
using Syncfusion.XForms.PopupLayout;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Compliance
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPage : ContentPage, IPageContainer
    {

        /// <summary>
        /// The one popup shared by all popup methods; each call replaces its content template
        /// rather than creating a new layout.
        /// </summary>
        private SfPopupLayout popupLayout;
        /// <summary>
        /// Holds the page that LoadContent replaced, or null when the swap was made with no_stack
        /// set.
        /// </summary>
        private ContentView _oldPage = null;
		/// <summary>
		/// The view now shown in the popup. PopdownContent and SetPopupContent close it, so it must
		/// have been set by PopupContent first.
		/// </summary>
		private ContentView _popupContent = null;

        public MainPage()
        {

            // Must come before LoadContent, which reads the XAML-built `stck` grid.
            InitializeComponent();

            
            // Load splash view on startup
            LoadContent(new Compliance.Views.SplashView());

            // Create home pages so they don't re-render

            CreateHomeViews();

            // The header, footer and close button are hidden below, so the popup has no built-in
            // dismiss control and closing goes through PopdownContent.
            popupLayout = new SfPopupLayout();

            // The resource indexer throws if the application resources lack this key, which would
            // make page construction fail.
            popupLayout.PopupView.PopupStyle.BorderColor = (Color)Application.Current.Resources["WGBlack"];

            popupLayout.PopupView.PopupStyle.BorderThickness = 0;
            popupLayout.PopupView.ShowFooter = false;
            popupLayout.PopupView.ShowCloseButton = false;
            popupLayout.PopupView.ShowHeader = false;
            popupLayout.PopupView.IsFullScreen = false;
            popupLayout.PopupView.HorizontalOptions = LayoutOptions.FillAndExpand;
            popupLayout.PopupView.VerticalOptions= LayoutOptions.FillAndExpand;

            // Slides in from the left over 400 ms with a sine ease-out.
            popupLayout.PopupView.AnimationMode = AnimationMode.SlideOnLeft;
            popupLayout.PopupView.AnimationDuration = 400;
            popupLayout.PopupView.AnimationEasing = Syncfusion.XForms.PopupLayout.AnimationEasing.SinOut;

            // Both sources are singletons, so the handlers keep this page referenced for as long
            // as the subscriptions exist.
            USBComms.FaultMonitor.Instance.Fault += Instance_Fault;

            USBComms.PingEnforcer.Instance.EnforcerSensorUpdate += Instance_EnforcerSensorUpdate;
        }

        /// <summary>
        /// A reading with Lid false while a gas test is current marks that test invalid. A reading
        /// with Lid true, or one arriving when no test is current, changes nothing.
        /// </summary>
        private void Instance_EnforcerSensorUpdate (USBComms.EnforcerSensorStatus s)
        {
            if(!s.State.Lid && CommonDevice.Globals.CurrentGasTest != null)
            {
                ComplianceDebug.Log.Debug ("Lid opened: invalidating gas test", "Instance_EnforcerSensorUpdate", "/Users/devuser/Projects/watchgas/ComplianceLib/MainPage.xaml.cs",47);
                CommonDevice.Globals.CurrentGasTest.Valid = false;
            }
        }

        private void Instance_Fault (bool fault, USBComms.ActiveFault af)
        {
            // Reacts only on enforcer devices and only when a fault is raised; a fault report with
            // fault false is ignored. The dialog is posted to the main thread whatever thread
            // raises Fault.
            if (ComplianceData.Globals.IsEnforcer & fault) {
                Device.BeginInvokeOnMainThread (
                    () => {
                UIBits.Controls.EnforcerFault.Show (USBComms.EnforcerFaultLog.Instance);
                 }
                );

             
            }
        }

        /// <summary>
        /// Each GetView result is discarded, so these calls take effect only through whatever
        /// PageFactory itself keeps.
        /// </summary>
        public void CreateHomeViews()
        {
           var oldpage =
            PageFactory.Instance.GetView<Compliance.Views.InstallViews.CompliancePage1>();

            var newpage =
            PageFactory.Instance.GetView<Compliance.Views.DeviceLink.HomeView>();

            var newpage2 =
            PageFactory.Instance.GetView<Compliance.Views.ComplianceMode.HomeView>();

            var newpage3 =
            PageFactory.Instance.GetView<Compliance.Views.Enforcer.HomeView>();


            var newpage4 =
            PageFactory.Instance.GetView<ComplianceLib.Views.CalAndBump.GasTest>();

            var newpage5 =
            PageFactory.Instance.GetView<ComplianceLib.Views.Menu.MenuPassword>();

        }


        /// <summary>
        /// Shorthand with no page data and no_stack false, so the replaced page is recorded in
        /// _oldPage.
        /// </summary>
        public void LoadContent(ContentView content)
        {
            LoadContent(content, null, false);
        }


        /// <summary>
        /// A null content falls back to a new splash view. Only the last child of stck is closed as
        /// a page, but all children are cleared, so exactly one view remains afterwards.
        /// </summary>
        public void LoadContent(ContentView content, object page_data,bool no_stack=false)
        {
            if (content == null)
            {
                content = new Compliance.Views.SplashView();
            }

            if (stck.Children.Count > 0)
            {
                // The last child is treated as the current page; a non-IPage view there is removed
                // without any Close call.
                View v = stck.Children[stck.Children.Count - 1];

                if (v != null && v is Compliance.Interfaces.IPage)
                {
					ComplianceDebug.Log.Debug ("Closing page " + v.GetType ().Name, "LoadContent", "/Users/devuser/Projects/watchgas/ComplianceLib/MainPage.xaml.cs",103);

                    (v as Compliance.Interfaces.IPage).Close();

                    if (!no_stack)
                    {
                        _oldPage = v as ContentView;
                    }
                    else
                    {
                        _oldPage = null;
                    }

                }

                stck.Children.Clear();

            }

            // The new view is placed at row 0, column 1 of the grid.
            content.SetValue(Grid.RowProperty, 0);
            content.SetValue(Grid.ColumnProperty, 1);
		
			stck.Children.Add(content);

            // Open runs only after the view is in stck, and it receives this container plus
            // page_data.
            if (content is Compliance.Interfaces.IPage)
            {
				ComplianceDebug.Log.Debug ("Opening page " + content.GetType ().Name, "LoadContent", "/Users/devuser/Projects/watchgas/ComplianceLib/MainPage.xaml.cs",118);

                (content as Compliance.Interfaces.IPage).Open(this, page_data);
            }


        }

		/// <summary>
		/// Raised with the popup view's type name: true when shown, false when popped down.
		/// SetPopupContent does not raise it.
		/// </summary>
		public event HandlePopupStateChange PopupStateChange;

		public void PopupContent(ContentView view)
        {
            PopupContent(view, null);
        }

        /// <summary>
        /// Sizes both the view and the popup to this page's height, records the view, notifies
        /// listeners, opens it and shows the popup. The view must implement IPage, since its Open
        /// is called through an `as` cast.
        /// </summary>
        public void PopupContent(ContentView view, object page_data)
        {
            view.HeightRequest = this.Height;
            popupLayout.PopupView.HeightRequest = this.Height;

			_popupContent = view;

            ComplianceDebug.Log.Debug ("Popup page " + view.GetType ().Name, "PopupContent", "/Users/devuser/Projects/watchgas/ComplianceLib/MainPage.xaml.cs",140);

			PopupStateChange?.Invoke (view.GetType ().Name, true);

            // The template closure returns this same instance every time rather than building a
            // new view.
            popupLayout.PopupView.ContentTemplate = new DataTemplate(() => view);

            (view as Compliance.Interfaces.IPage).Open(this, page_data);

            popupLayout.Show(false);
        }

        /// <summary>
        /// Listeners are notified before the page's Close runs, and the popup is then both closed
        /// and hidden.
        /// </summary>
        public void PopdownContent()
        {
			ComplianceDebug.Log.Debug ("Popdown page " + _popupContent.GetType ().Name, "PopdownContent", "/Users/devuser/Projects/watchgas/ComplianceLib/MainPage.xaml.cs",150);

			PopupStateChange?.Invoke (_popupContent.GetType ().Name, false);

			(_popupContent as Compliance.Interfaces.IPage).Close();

            popupLayout.IsOpen = false;
            popupLayout.IsVisible = false;
        }

        /// <summary>
        /// Swaps the view inside an open popup without re-showing it, closing the old content
        /// first; a later PopdownContent closes the new one.
        /// </summary>
        public void SetPopupContent (ContentView view, object page_data)
        {
			ComplianceDebug.Log.Debug ("Set popup content " + view.GetType ().Name, "SetPopupContent", "/Users/devuser/Projects/watchgas/ComplianceLib/MainPage.xaml.cs",159);
            (_popupContent as Compliance.Interfaces.IPage).Close();
            _popupContent = view;
            // No PopupStateChange is raised for the swap, so listeners still hold the first
            // popup's type name.
            popupLayout.PopupView.ContentTemplate = new DataTemplate(() => view);
            (view as Compliance.Interfaces.IPage).Open(this, page_data);
        }
    }
}
