/*
 * Waits for an ST25 tag and reports the result through TagArrived(true or false). If a tag is
 * already present it reports at once. Otherwise it subscribes to ST25Arrived, which signals an
 * AutoResetEvent that a background loop waits on in 2 s slices.
 */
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
		/// <summary>
		/// Example timeout 5000: the remaining time goes 3000, 1000, then -1000, so false fires
		/// after three 2 s waits plus two 500 ms coil pauses on an Enforcer. TagArrived fires
		/// synchronously when the tag is already present, otherwise from a pool thread.
		/// </summary>
		public void WaitForTag(int timeout)
		{
			if (isTagPresent)
			{
				TagArrived?.Invoke(true);
				return;
			}

			tagEvent = new AutoResetEvent(false);
			var st25 = DependencyService.Get<IST25Communicator>();
			st25.ST25Arrived += St_ST25Arrived;
			Task.Run(() =>
			{
				// Waits 2 s at a time, toggling the Enforcer coil between waits, until a tag
				// arrives or the timeout is used up.
				while (true)
				{
					if (Globals.IsEnforcer)
					{
						PingEnforcer.Instance.SwitchCoil(NFCCoilOptions.Device);
					}

					if (tagEvent.WaitOne(2000))
					{
						st25.ST25Arrived -= St_ST25Arrived;
						TagArrived?.Invoke(true);
						return;
					}
					else
					{
						timeout -= 2000;

						if (timeout <= 0)
						{
							Log.Debug("Timeout");
							st25.ST25Arrived -= St_ST25Arrived;
							TagArrived?.Invoke(false);
							return;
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
				}
			});
		}

		/// <summary>
		/// Only sets the event; the waiting loop does the unsubscribing and raises TagArrived.
		/// </summary>
		void St_ST25Arrived()
		{
			Log.Debug("ST25 Arrived");
			tagEvent.Set();
		}
	}
}
