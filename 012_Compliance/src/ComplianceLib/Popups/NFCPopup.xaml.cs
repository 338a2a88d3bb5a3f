/*
 * Popup that runs one NFC exchange through the IST25Communicator service: when it appears it reads
 * an NDEF record, writes one, or transceives the Messages list. On Enforcer hardware it first
 * switches the coil to Device and polls for the tag, cycling the coil on timeouts. It closes when
 * the lid sensor reports Lid false, unless lid checks are ignored. Communicator callbacks arrive
 * off the UI thread and are marshalled to the main thread. Success beeps, shows the done image and
 * closes. Failure fills Error and FailMessage and shows the error text. ClosePopup puts the coil
 * back to Tag and drops the sensor subscription.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Collections.Generic;


using Xamarin.Forms;
using Xamarin.Forms.Xaml;


using ComplianceInterfaces;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using CommonComms;

using ComplianceData;
using USBComms;
using USBComms.Comms;
using NFCComms;
using Plugin.SimpleAudioPlayer;
using UIBits;

namespace ComplianceLib.Popups
{
	public partial class NFCPopup : PopupPage
	{
        Stopwatch _watch;
		public List<ICommsMessage> Messages { get; set; }

		/// <summary>
		/// Static, so every popup shares one player and the beep asset is loaded only by the first
		/// successful CreatePlayer.
		/// </summary>
		static ISimpleAudioPlayer audioPlayer = null;

		/// <summary>
		/// Any exception from the asset lookup or Load is swallowed, which can leave audioPlayer
		/// null or created but not loaded. CloseScan plays it with ?. so a null player just means
		/// no beep.
		/// </summary>
		void CreatePlayer()
		{
			if (audioPlayer != null)
				return;

			try
			{
				var resPerasource = ImageFactory.Instance.GetAsset("UIBits.Assets.beep.mp3");
				audioPlayer = CrossSimpleAudioPlayer.CreateSimpleAudioPlayer();
				var resP = audioPlayer.Load(resPerasource);
			}
			catch (Exception e)
			{
			}
		}

		/// <summary>
		/// When true, CloseScan removes the popup at once instead of after a 3 s timer.
		/// </summary>
		bool _quick_close;
		bool _ignore_lid;
		/// <summary>
		/// Set true in OnAppearing and false on close; WaitForDevice polls it to stop waiting once
		/// the popup is gone.
		/// </summary>
		bool _isOpen;
		/// <summary>
		/// Messages must be assigned before the page appears, because OnAppearing hands it straight
		/// to SendNFC.
		/// </summary>
		public NFCPopup(bool quick_close, bool read_ndef, bool write_ndef, string ndef_message, bool ignore_lid)
		{
			InitializeComponent();
			_ignore_lid = ignore_lid;
			Error = string.Empty;
            _readNDEF = read_ndef;
            _writeNDEF = write_ndef;
            _NDEFMessage = ndef_message;
			_quick_close = quick_close;

			try
			{
				imgIcon.Source = ImageFactory.Instance.GetImage("UIBits.Assets.scan.jpg");
			}
			catch (Exception e)
			{
			}

			CreatePlayer();
		}
        /// <summary>
        /// SendNFC also rewrites this flag, and St_TranscieveMessageResponse uses it to pick how
        /// responses are read.
        /// </summary>
        bool _readNDEF;
        bool _writeNDEF;
        string _NDEFMessage;

		protected override void OnAppearing()
		{
            
			// Reset on each appearance so a reused popup does not carry an earlier failure.
			FailMessage = null;
            _isOpen = true;
			Error = string.Empty;
			base.OnAppearing();

			if (Globals.IsEnforcer)
			{
				PingEnforcer.Instance.EnforcerSensorUpdate += Instance_EnforcerSensorUpdate;
			}
			SendNFC(Messages);
		}

		/// <summary>
		/// The _isOpen check stops repeated sensor updates from closing the popup twice.
		/// </summary>
		void Instance_EnforcerSensorUpdate(EnforcerSensorStatus s)
		{
			if (!_ignore_lid && !s.State.Lid && _isOpen)
			{
                _isOpen = false;
				ClosePopup(this);
			}
		}
		List<ICommsMessage> _messages;
		int _retries;
		/// <summary>
		/// Mode example: with no messages and write_ndef false it reads NDEF. With read_ndef and
		/// write_ndef both true, the write takes precedence.
		/// </summary>
		void SendNFC(List<ICommsMessage> messages)
		{
			prgProgress.IsVisible = false;
			UpdateLabel(Language.ResX.AppResources.Ready_Scan_NFC);
			// Runs on a pool thread. Exceptions, including a missing service or an unavailable
			// tag, end up in ReportError rather than closing the popup.
			Task.Run(() =>
			{
				try
				{
					var s = DependencyService.Get<IST25Communicator>();
					if (s == null)
					{
						throw new Exception("No ST25 service");
					}

					if (!s.isAvailable)
					{
						throw new Exception("No Tag");
					}

					s.RemoveAllMessageResponseHandlers();
					s.ScanTimeout += St_ScanTimeout;
					s.TranscieveMessageResponse += St_TranscieveMessageResponse;
					s.ProgressUpdate += St_ProgressUpdate;
					_watch = new Stopwatch();
					_watch.Start();

                    if(messages == null || messages.Count == 0 || _readNDEF)
                    {
                        if(_writeNDEF)
                        {
                            ComplianceDebug.Log.Debug("Write NDEF");
                            s.WriteNDEF(_NDEFMessage);
                        }
                        else
                        {
                            // Forced true so responses from the read are handled by the NDEF
                            // branch even when read_ndef was false.
                            _readNDEF = true;
                            ComplianceDebug.Log.Debug("Read NDEF");
                            s.ReadNDEF();
                        }
                    }
                    else if (Globals.IsEnforcer)
					{
						// Each WaitForDevice timeout (4 polls of 500 ms) uses one retry. Counting
						// 5→4→3→2→1→0, the coil is re-cycled four times and the fifth timeout
						// reports failure.
						_retries = 5;
						_messages = messages;
						// Instance_CoilStatus unsubscribes itself once the coil reports Device and
						// then starts WaitForDevice.
						PingEnforcer.Instance.CoilStatus += Instance_CoilStatus;
						PingEnforcer.Instance.SwitchCoil(NFCCoilOptions.Device);
					}
					else
					{
						// Cleared so responses go through the transceive branch of the response
						// handler.
						_readNDEF = false;
						s.Transcieve(messages);
					}
				}
				catch (Exception ex)
				{
					ComplianceDebug.Log.Error("Send error " + ex.Message);
					ReportError(ex.Message);
				}
			});
		}

		bool isTagPresent
		{
			get
			{

				var s = DependencyService.Get<IST25Communicator>();
				if (s == null)
				{
                    ComplianceDebug.Log.Debug("No ST25 communicator!!!");
                    return false;
				}

				return s.isPresent;
			}
		}

		/// <summary>
		/// After four misses it switches the coil to Tag and re-subscribes. Instance_CoilStatus
		/// then sees Tag, calls SwitchAgain, which switches back to Device after 2 s, and
		/// WaitForDevice runs again.
		/// </summary>
		void WaitForDevice()
		{
			Task.Run(() =>
			{
				int maxx = 4;
				while (!isTagPresent)
				{
                    ComplianceDebug.Log.Debug("Waiting for device");
					Thread.Sleep(500);
					if (!_isOpen)
					{
						ComplianceDebug.Log.Debug("Waiting for device - abort due to closing form");
						return;
					}
					maxx--;
					if (maxx == 0)
					{
						_retries--;
						if (_retries == 0)
						{
							ComplianceDebug.Log.Error("Timeout waiting for device - failing");
							ReportError("Failed to connect to device");
							return;
						}

						ComplianceDebug.Log.Debug("Timeout waiting for device - switching coil");
						PingEnforcer.Instance.CoilStatus += Instance_CoilStatus;
						PingEnforcer.Instance.SwitchCoil(NFCCoilOptions.Tag);
						return;
					}
				}

				ComplianceDebug.Log.Debug("Waiting for device - found device - start transcieve");
				// Uses the _messages list saved in SendNFC, since this runs from a later coil
				// callback.
				DependencyService.Get<IST25Communicator>().Transcieve(_messages);
			});
		}

		void SwitchAgain()
		{
			Task.Run(() =>
			{
				Thread.Sleep(2000);
				PingEnforcer.Instance.SwitchCoil(NFCCoilOptions.Device);
			});
		}

		void Instance_CoilStatus(NFCCoilOptions status)
		{
			if (status == NFCCoilOptions.Device)
			{
				PingEnforcer.Instance.CoilStatus -= Instance_CoilStatus;
				WaitForDevice();
			}
			else
			{
				SwitchAgain();
			}
		}

		void St_ProgressUpdate(double progress, string message)
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				prgProgress.IsVisible = true;
				prgProgress.Progress = progress;
				lblLabel.Text = message;
			});
		}

		/// <summary>
		/// Returning false from the timer callback makes it fire once, closing the popup 3 s after
		/// the timeout text appears.
		/// </summary>
		void St_ScanTimeout()
		{
			Device.BeginInvokeOnMainThread(async () =>
			{
				lblLabel.Text = Language.ResX.AppResources.Scan_Timeout;

				Device.StartTimer(new TimeSpan(0, 0, 0, 3, 0), () =>
				{
					ClosePopup(this);
					return false;
				});
			});
		}

		void ClosePopup(PopupPage page)
		{
            // Cleared first so the WaitForDevice loop and the lid handler stop acting on a closing
            // page.
            _isOpen = false;
			if (Globals.IsEnforcer)
			{
				PingEnforcer.Instance.SwitchCoil(NFCCoilOptions.Tag);
				PingEnforcer.Instance.EnforcerSensorUpdate -= Instance_EnforcerSensorUpdate;
			}
			Device.BeginInvokeOnMainThread(async () =>
			{
				try
				{
					// Page removal must run on the main thread. A failure here is only logged.
					await PopupNavigation.Instance.RemovePageAsync(page);
				}
				catch (Exception e)
				{
					ComplianceDebug.Log.Error("Failed to pop page " + e.Message);
				}
			});
		}


		public string Error { get; set; }

		void UpdateLabel(string text)
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				lblLabel.Text = text;
			});
		}

		/// <summary>
		/// Builds a CommsMessageError with code 100 and keeps the popup open. The user then leaves
		/// through Cancel, or the scan timeout or lid closes it.
		/// </summary>
		void ReportError(string error)
		{
			Error = error;

			CommsMessageError e = new CommsMessageError();
			e.Message = error;
			e.Error = 100;
			FailMessage = e;

			UpdateLabel(error);
		}

		/// <summary>
		/// Touches UI elements directly, so callers must already be on the main thread; both
		/// callers run inside BeginInvokeOnMainThread.
		/// </summary>
		private void CloseScan()
		{
            ComplianceDebug.Log.Debug("Scan done beep!");
			lblLabel.Text = Language.ResX.AppResources.Scan_NFC_done;
			audioPlayer?.Play();
			imgIcon.Source = ImageFactory.Instance.GetImage("UIBits.Assets.scandone.jpg");
			btnCancel.IsVisible = false;
			lblScan.IsVisible = false;
			if (!_quick_close)
			{
				Device.StartTimer(new TimeSpan(0, 0, 0, 3, 0), () =>
				{
					ClosePopup(this);
					return false;
				});
			}
			else
			{
				ClosePopup(this);
			}
		}

        public delegate void HandleNDEFMessage(string message);
        public event HandleNDEFMessage NDEFMessage;
        /// <summary>
        /// The error string doubles as a status tag. "NDEF" carries a byte[] record and "NDEFDone"
        /// ends a read or write. In transceive mode, empty means success, "MessageFail" closes
        /// normally with resp kept as the failed message, and anything else is shown as an error.
        /// </summary>
        void St_TranscieveMessageResponse(object resp, string error)
		{
			Device.BeginInvokeOnMainThread(async () =>
			{
				var s = DependencyService.Get<IST25Communicator>();
                if(_readNDEF)
                {
                    if ("NDEF".Equals(error))
                    {
                        var data = (byte[])resp;
                        NDEFMessage?.Invoke(data.UntrimmedByteToString(0,data.Length));
                    }
                    else if ("NDEFDone".Equals(error))
                    {
                        // The handler unsubscribes before Abort so that responses arriving after
                        // the stop are not handled.
                        s.TranscieveMessageResponse -= St_TranscieveMessageResponse;
                        s.Abort();
                        CloseScan();
                    }
                    else
                    {
                        ReportError(error);
                    }
                }
                else if (_writeNDEF)
                {
                    if ("NDEFDone".Equals(error))
                    {
                        s.TranscieveMessageResponse -= St_TranscieveMessageResponse;
                        s.Abort();
                        CloseScan();
                    }
                    else if (!"NDEF".Equals(error))
                    {
                        ReportError(error);
                    }
                }
                else
                {
                    ComplianceDebug.Log.Debug("TranscieveMessageResponse " + error);
                    s.TranscieveMessageResponse -= St_TranscieveMessageResponse;
                    s.Abort();

                    if (string.IsNullOrEmpty(error))
                    {
                        CloseScan();
                    }
                    else if ("MessageFail".Equals(error))
                    {
                        // The as cast leaves FailMessage null if resp is not an ICommsMessage.
                        FailMessage = resp as ICommsMessage;
                        CloseScan();
                    }
                    else
                    {
                        ReportError(error);
                    }
                }
			});
		}

		public ICommsMessage FailMessage { get; private set; }

		/// <summary>
		/// The popup is closed even when the service is missing or the tag is unavailable; those
		/// cases are only logged.
		/// </summary>
		void btnCancel_Clicked(object sender, System.EventArgs e)
		{
			try
			{
				var s = DependencyService.Get<IST25Communicator>();
				if (s == null)
				{
					throw new Exception("No ST25 service");
				}

				if (!s.isAvailable)
				{
					throw new Exception("No Tag");
				}

				s.TranscieveMessageResponse -= St_TranscieveMessageResponse;
				s.Abort();
			}
			catch (Exception ex)
			{
				ComplianceDebug.Log.Error("Cancel error " + ex.Message);
			}
			ClosePopup(this);
		}
	}
}
