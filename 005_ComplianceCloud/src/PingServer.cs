/*
 * Runs a background loop that posts a hashed ReaderPingData to the compliance server every
 * PingInterval and raises ServerStatusUpdate with whether the reply was Success. Any error is
 * reported as unavailable, including a null reply, which fails on reading ResponseCode. Poke cuts
 * the current wait short, and Stop ends the loop once its current ping finishes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AppCenter.Crashes;
using Xamarin.Essentials;
using System.Net.Http;
using Xamarin.Forms;

namespace ComplianceCloud
{
	public class PingServer
	{
		#region Fields Privates

		private bool _running;
		private AutoResetEvent _killEvent;

		#endregion

		#region Fields

		#endregion

		#region Constructors
		public PingServer()
		{
			_killEvent = new AutoResetEvent(false);
		}

		#endregion

		#region Delegates

		public delegate void HandleServerStatus(ServerStatus s);
		/// <summary>
		/// Raised on the pool thread running the loop, not on the UI thread.
		/// </summary>
		public event HandleServerStatus ServerStatusUpdate;
		#endregion

		#region Methods

		public void Start()
		{
			_running = true;
			Task.Run(() =>
			{
				var comms = new Communicator();
				while (_running)
				{
					try
					{
						ReaderPingData ping = new ReaderPingData();
						ping.UID = Globals.DeviceUID;
						ping.OnBattery = Battery.PowerSource == BatteryPowerSource.Battery;
						ping.GasExpireDate = Globals.GasExpiryDate;
						ping.AddHash();
						if (comms.Send<ReaderPingResponse>(Globals.PingURL, ping).ResponseCode == ReaderPingResponse.ResponseCodes.Success)
						{
							ServerStatusUpdate?.Invoke(new ServerStatus() { Available = true });
						}
						else
						{
							ServerStatusUpdate?.Invoke(new ServerStatus() { Available = false });
						}
					}
					catch (AggregateException ex)
					{
						ex.Handle((x) =>
						{
							return true;
						});
						ServerStatusUpdate?.Invoke(new ServerStatus() { Available = false });
					}
					catch (Exception)
					{
						ServerStatusUpdate?.Invoke(new ServerStatus() { Available = false });
					}
					// Returns after PingInterval milliseconds or as soon as Poke or Stop signals;
					// a signal sent during a ping is kept and makes this wait return at once.
					_killEvent.WaitOne(Globals.PingInterval);
				}
			});
		}

		public void Poke()
		{
			_killEvent.Set();
		}

		public void Stop()
		{
			_running = false;
			_killEvent.Set();
		}

		#endregion
	}

	public class ServerStatus
	{
		public bool Available { get; set; }
	}
}
