/*
 * The cloud server's availability on a screen: while open it pings the server (PingServer) when
 * the station uses the cloud, and shows each answer.
 */
using Compliance.Interfaces;
using ComplianceCloud;
using Language.ResX;
using Xamarin.Forms;

namespace ComplianceLib.Controls
{
    public partial class ServerStatus : ContentView
    {
        PingServer _pinger;

        public ServerStatus()
        {
            InitializeComponent();
        }

        public void Open(IPageContainer pageContainer, object page_data)
        {
            lblStatus.Text = "";
            IsVisible = ComplianceData.Globals.Config != null && ComplianceData.Globals.Config.UseCloud;
            if (IsVisible && _pinger == null)
            {
                _pinger = new PingServer();
                _pinger.ServerStatusUpdate += Pinger_ServerStatusUpdate;
                _pinger.Start();
            }
        }

        /// <summary>
        /// Asks for a ping now rather than at the end of the interval.
        /// </summary>
        public void Poke()
        {
            _pinger?.Poke();
        }

        public void Close()
        {
            if (_pinger != null)
            {
                _pinger.ServerStatusUpdate -= Pinger_ServerStatusUpdate;
                _pinger.Stop();
                _pinger = null;
            }
        }

        // The pings run on a worker thread.
        void Pinger_ServerStatusUpdate(ComplianceCloud.ServerStatus s)
        {
            Device.BeginInvokeOnMainThread(() => lblStatus.Text = s.Available ? AppResources.ServerOK : AppResources.ServerFail);
        }
    }
}
