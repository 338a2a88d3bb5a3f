/*
 * Status bar of the Enforcer screens: while it is open it shows whether the Enforcer answers, and
 * hands PingEnforcer's status and sensor updates on to its page on the main thread.
 */
using Compliance.Interfaces;
using USBComms;
using Xamarin.Forms;

namespace ComplianceLib.Views.Enforcer
{
    public partial class EnforcerStatus : ContentView
    {
        /// <summary>
        /// Raised on the main thread after the bar has shown the new status, so page handlers can
        /// touch controls directly.
        /// </summary>
        public event PingEnforcer.HandleEnforcerStatus EnforcerStatusUpdate;
        public event PingEnforcer.HandleEnforcerSensorStatus EnforcerSensorUpdate;

        public EnforcerStatus()
        {
            InitializeComponent();
        }

        public void Open(IPageContainer pageContainer, object page_data)
        {
            // Close first drops any handlers left from an earlier Open, so a second Open does not
            // subscribe twice and raise each update twice.
            Close();
            // Shows the last known status at once rather than waiting for the next update.
            Show(PingEnforcer.Instance.LastStatus);
            PingEnforcer.Instance.EnforcerStatusUpdate += Instance_EnforcerStatusUpdate;
            PingEnforcer.Instance.EnforcerSensorUpdate += Instance_EnforcerSensorUpdate;
        }

        /// <summary>
        /// PingEnforcer.Instance holds these handlers, so without Close this view keeps receiving
        /// updates after its page has gone.
        /// </summary>
        public void Close()
        {
            PingEnforcer.Instance.EnforcerStatusUpdate -= Instance_EnforcerStatusUpdate;
            PingEnforcer.Instance.EnforcerSensorUpdate -= Instance_EnforcerSensorUpdate;
        }

        void Show(EnforcerSystemStatus s)
        {
            lblStatus.Text = s.Available ? Language.ResX.AppResources.EnforcerOK : Language.ResX.AppResources.EnforcerDisconnect;
        }

        void Instance_EnforcerStatusUpdate(EnforcerSystemStatus s)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                Show(s);
                EnforcerStatusUpdate?.Invoke(s);
            });
        }

        void Instance_EnforcerSensorUpdate(EnforcerSensorStatus s)
        {
            // Sensor updates are not shown in the bar, only passed on to the page.
            Device.BeginInvokeOnMainThread(() => EnforcerSensorUpdate?.Invoke(s));
        }
    }
}
