using System.Threading;
using System.Threading.Tasks;

using Xamarin.Forms;

using ComplianceInterfaces;
using ComplianceData;
using NFCComms;
using USBComms;
using USBComms.Comms;
using ComplianceDebug;

namespace NFCUI
{
	public class Helper
	{
		AutoResetEvent tagEvent;
		public bool isTagPresent
		{
			get
			{

				var s = DependencyService.Get<IST25Communicator>();
				if (s == null)
				{
					Log.Debug("No ST25 communicator!!!"); 
					return false;
				}

				return s.isPresent;
			}
		}

		public delegate void HandleTagArrived(bool arrived);
		public event HandleTagArrived TagArrived;
		public void WaitForTag(int timeout)
		{
			if (isTagPresent)
			{
				TagArrived?.Invoke(true);
				return;
			}

			tagEvent = new AutoResetEvent(false);
			DependencyService.Get<IST25Communicator>().ST25Arrived += St_ST25Arrived;
			Task.Run(() =>
			{
				if (Globals.IsEnforcer)
				{
					PingEnforcer.Instance.SwitchCoil(NFCCoilOptions.Device);
				}

				if (tagEvent.WaitOne(2000))
				{
					TagArrived?.Invoke(true);
				}
				else
				{
					timeout -= 2000;

					if (timeout <= 0)
					{
						Log.Debug("Timeout");
						TagArrived?.Invoke(false);
					}
					else
					{
						if (Globals.IsEnforcer)
						{
							Log.Debug("No tag in time - toggle coil");
							PingEnforcer.Instance.SwitchCoil(NFCCoilOptions.Tag);
							Thread.Sleep(500);
						}
					}
				}
			});
		}

		void St_ST25Arrived()
		{
			Log.Debug("ST25 Arrived");
			tagEvent.Set();
		}
	}
}
