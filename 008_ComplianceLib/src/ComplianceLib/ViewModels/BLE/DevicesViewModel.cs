/*
 * Drives the Bluetooth pairing screen: it lists stored paired devices and devices found by
 * scanning, and connects to one chosen from either list, to a new one after a PIN is entered, or
 * to one read over NFC. Each connect route sets IsBusy, records the target in _ConnectingDevice
 * and calls Helper.Connect. Helper's ConnectionStatusChanged then starts CheckConnection, which
 * queues a Snapshot0 query and, on reply, stores serial number and last user, corrects the device
 * clock and adds the device to PairedDevices. A BleBleakPair error reopens the PIN prompt; other
 * failures disconnect, and the isExecuting flag with SetButtonEnables keeps commands from
 * overlapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using Compliance.Data;
using Compliance.ViewModels;
using Xamarin.Forms;
using Language.ResX;
using Compliance;
using BLEComms;
using ComplianceDebug;
using Compliance.Interfaces;
using UIBits;
using ComplianceLib.Views.BLE;
using Compliance.Popups;
using ComplianceLib.Popups;
using Rg.Plugins.Popup.Services;
using CommonComms;
using ComplianceInterfaces;
using ComplianceLib.Views.Menu;
using ComplianceLib.ViewModels.Menu;
using Xamarin.Essentials;
using Communicator = BLEComms.Communicator;

namespace ComplianceLib.ViewModels.BLE
{
    /// <summary>
    /// Implements IScanResultHandler so DoScan can pass itself to Helper.ScanNow and receive
    /// ScanResult and ScanDone callbacks.
    /// </summary>
    public class DevicesViewModel : BaseViewWithBackAndNFC, IScanResultHandler
    {
        private bool _isExecuting;
		/// <summary>
		/// Re-entry guard shared by the commands: each sets it before starting work, and it is
		/// cleared when IsScanning goes false, in Open, in NFCClosed, or when Disconnect finishes.
		/// Every assignment refreshes all command enable states, so the buttons grey out as soon as
		/// any action starts.
		/// </summary>
		bool isExecuting { get { return _isExecuting; } set { _isExecuting = value; SetButtonEnables();  Log.Debug("IsExecuting: " + value); } }

		public Command Scan { get; set; }
		public Command Disconnect { get; set; }
		public Command IButton { get; set; }
		public Command TapToPair { get; set; }

		ImageSource _IButtonImage;
		public ImageSource IButtonImage { get { return _IButtonImage; } set { SetProperty(ref _IButtonImage, value); } }

		public DevicesViewModel()
		{
			IButtonImage = ImageFactory.Instance.GetImage("UIBits.Assets.help.png");
			NewDevices = new ObservableCollection<BLEDevice>();
			PairedDevices = new ObservableCollection<BLEDevice>();
			Title = AppResources.BLE_Pairing;
			// The tapped list item arrives as obj and is passed unchanged as page data to the
			// PairInfo view.
			IButton = new Command<object>(obj =>
			{
				if (isExecuting) return;
				isExecuting = true;
				Log.Debug(obj.ToString());
				_pageContainer.LoadContent(PageFactory.Instance.GetView<PairInfo>(), obj, false);
			}, obj => { return (!IsBusy && !IsScanning && !isExecuting); });

			// Hands over to the base TapForNFC command; isExecuting stays set until NFCClosed
			// clears it.
			TapToPair = new Command(() =>
			{
				if (isExecuting) return;
				if (IsScanning) return;
				isExecuting = true;
				TapForNFC.Execute(null);
			}, () => { return (!IsBusy && !IsScanning && !isExecuting); });

			Exit = new Command(() =>
			{
				if (isExecuting) return;
				isExecuting = true;
				LoadHomeView();
			}, () => { return (!IsBusy && !IsScanning && !isExecuting); });

			Back = new Command(() =>
			{
				if (isExecuting) return;
				isExecuting = true;
				LoadHomeView(false);
				// The menu shown after leaving is built for the current user's access level.
				List<ComplianceLib.ViewModels.Menu.MenuItem> menu = ComplianceLib.ViewModels.Menu.Menu.GetMenu(ComplianceData.Globals.AccessLevel);
				_pageContainer.PopupContent(PageFactory.Instance.GetView<MenuView>(), menu);
			}, () => { return (!IsBusy && !IsScanning && !isExecuting); });

			// One command both starts and stops scanning. During a scan isExecuting is already
			// true, so the guard lets it through only when IsScanning is set, and assigning false
			// stops the scan via the IsScanning setter. CanExecute mirrors this: it stays enabled
			// during a scan despite isExecuting, and needs _ready from Helper_StatusChanged.
			Scan = new Command(() =>
			{
				if (isExecuting && !IsScanning) return;
				isExecuting = true;
				if (!IsScanning) DoScan();
				else IsScanning = false;
			}, () => { return _ready && !IsBusy && ((!isExecuting) || IsScanning); });

			Disconnect = new Command(async () =>
			{
				if (isExecuting) return;
				isExecuting = true;
				await BLEComms.Helper.Disconnect();
				// Refreshed right away because the connection has just dropped, which changes
				// Helper.IsConnected in its CanExecute.
				Disconnect.ChangeCanExecute();
				isExecuting = false;
			}, () => { return Helper.IsConnected && !IsBusy && !IsScanning && !isExecuting; });

			// Handlers are attached before Helper.Start so that status events raised once Helper
			// runs reach this model.
			Helper.StatusChanged += Helper_StatusChanged;
			Helper.ConnectionStatusChanged += Helper_ConnectionStatusChanged;
			Helper.Start();
		}

		/// <summary>
		/// Runs when a connection comes up. Snapshot0 confirms the link; its reply, a timeout, or
		/// an error message each remove these communicator subscriptions, so they do not pile up
		/// across connections.
		/// </summary>
		private async void CheckConnection()
		{
			Log.Debug("CheckConnection");
			Communicator.Instance.IncomingMessage += Communicator_IncomingMessage;
			Communicator.Instance.MessageTimeout += Communicator_MessageTimeout;
			Snapshot0 s = new Snapshot0();
			s.MessageResponse += S_MessageResponse;
			Communicator.Instance.QueueMessage(s);
		}

		private void Communicator_MessageTimeout(ComplianceInterfaces.ICommsMessage m)
		{
			// A timeout passes a message that is not a CommsMessageError, so HandleConnectionError
			// takes its plain disconnect branch.
			Log.Debug("BLE message timeout " + (m as CommsMessage).Command.ToString("X2"));
			Communicator.Instance.IncomingMessage -= Communicator_IncomingMessage;
			Communicator.Instance.MessageTimeout -= Communicator_MessageTimeout;
			HandleConnectionError(m as CommsMessage);
		}

		private void S_MessageResponse(ComplianceInterfaces.ICommsMessage m)
		{
			Log.Debug("BLE message response " + (m as Snapshot0).SerialNumber.Setting);
			(m as CommsMessage).MessageResponse -= S_MessageResponse;
			Communicator.Instance.IncomingMessage -= Communicator_IncomingMessage;
			Communicator.Instance.MessageTimeout -= Communicator_MessageTimeout;
			ConnectedDevice.SerialNumber = (m as Snapshot0).SerialNumber.Setting;
			ConnectedDevice.LastUser = (m as Snapshot0).UserID.Setting;
			// The device clock is reset only when it differs from the phone by more than 10
			// seconds: a device 12 s behind gets an RTC write, one 5 s behind does not.
			if (Math.Abs((m as Snapshot0).RTC.DateTime.Subtract(DateTime.Now).TotalSeconds) > 10)
			{
				RTC rtc = new RTC();
				rtc.DateTime = DateTime.Now;
				rtc.Sending = true;
				rtc.MessageResponse += Rtc_MessageResponse;
				Communicator.Instance.QueueMessage(rtc);
			}
			FinalConnectionActivity();
		}

		private void Rtc_MessageResponse(ComplianceInterfaces.ICommsMessage m)
		{
		}

		/// <summary>
		/// Ordinary incoming messages are only logged; only a CommsMessageError ends the connection
		/// check.
		/// </summary>
		private void Communicator_IncomingMessage(ComplianceInterfaces.ICommsMessage m)
		{
			Log.Debug("BLE incoming message " + (m as CommsMessage).ResponseCommand.ToString("X2"));
			if (m is CommsMessageError)
			{
				Communicator.Instance.IncomingMessage -= Communicator_IncomingMessage;
				Communicator.Instance.MessageTimeout -= Communicator_MessageTimeout;
				HandleConnectionError(m as CommsMessageError);
			}
		}

		private void FinalConnectionActivity()
		{
			Log.Debug("FinalConnectionActivity " + ConnectedDevice.DeviceName);
			// Runs on the main thread because PairedDevices and NewDevices are bound to the UI.
			MainThread.BeginInvokeOnMainThread(() =>
			{
				// A device counts as already paired when both ConnectionId and DeviceType match,
				// so reconnecting a stored device adds no duplicate and does not overwrite its
				// saved record.
				BLEDevice d = PairedDevices.FirstOrDefault(f => ((f.ConnectionId == ConnectedDevice.ConnectionId) && (f.DeviceType == ConnectedDevice.DeviceType)));
				if (null == d)
				{
					PairedDevices.Add(ConnectedDevice);
					if (NewDevices.Contains(ConnectedDevice)) NewDevices.Remove(ConnectedDevice);
					ConnectedDevice.LastConnectionTime = DateTime.Now.ToTimeStamp();
					ConnectedDevice.Save();
				}
				// Clearing both selections lets the user tap the same list item again; the setters
				// react only to a changed value.
				SelectedPairedDevice = null;
				SelectedNewDevice = null;
				IsBusy = false;
				SetButtonEnables();
			});
		}

		private void HandleConnectionError(CommsMessage m)
		{
			if (m is CommsMessageError)
			{
				CommsMessageError c = m as CommsMessageError;
				Log.Debug("HandleConnectionError " + c.Error);
				// Only this error code leads to asking for the PIN again, for the device being
				// connected. Other CommsMessageError codes drop the connection.
				if (c.Error == ErrorCode.BleBleakPair)
					MainThread.BeginInvokeOnMainThread(() =>
					{
						// If the device is already selected, assigning it again would not fire the
						// setter, so the prompt is opened directly; otherwise the setter stops
						// scanning and opens it.
						if (SelectedNewDevice == _ConnectingDevice) PromptForPin();
						else SelectedNewDevice = _ConnectingDevice;
					});
				else
				{
					Log.Debug("Connection Error - disconnecting ");
					Helper.Disconnect();
				}
			}
			else
			{
				Log.Debug("Connection Error - disconnecting ");
				Helper.Disconnect();
			}
		}
		
		/// <summary>
		/// The Connected* properties read Helper.ConnectedDevice, so change notifications must be
		/// raised by hand here whenever the link state changes.
		/// </summary>
		private void Helper_ConnectionStatusChanged(bool connected)
        {
			Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
			{
				Log.Debug("ConnectStatusChanged " + connected);
				OnPropertyChanged("ConnectedDevice");
				OnPropertyChanged("ConnectedName");
				OnPropertyChanged("ConnectedDeviceName");
				OnPropertyChanged("ConnectedSerialNumber");
				Disconnect.ChangeCanExecute();
				if (connected)
				{
					CheckConnection();
				}
				else
				{
					// On disconnect the selections and busy state are reset so the lists can be
					// used for a new attempt.
					SelectedPairedDevice = null;
					SelectedNewDevice = null;
					IsBusy = false;
					SetButtonEnables();
				}
			});
		}

		private void SetButtonEnables()
		{
			Exit.ChangeCanExecute();
			Back.ChangeCanExecute();
			Scan.ChangeCanExecute();
			IButton.ChangeCanExecute();
			TapToPair.ChangeCanExecute();
			Disconnect.ChangeCanExecute();
		}

		BLEDevice _SelectedNewDevice;
		/// <summary>
		/// Choosing a found device only stops scanning and asks for its PIN; connecting starts in
		/// PIN_OKed. Setting null does nothing further.
		/// </summary>
		public BLEDevice SelectedNewDevice
		{
			get { return _SelectedNewDevice; }
			set
			{
				if (SetProperty(ref _SelectedNewDevice, value))
				{
					if (SelectedNewDevice != null)
					{
						IsScanning = false;
						PromptForPin();
					}
				}
			}
		}

		private async void PromptForPin()
		{
			// The dialog model carries the device, which PIN_OKed reads back from e.Data.
			PINDialogModel m = new PINDialogModel(SelectedNewDevice);
			m.Title = AppResources.BLE_Pairing;
			m.Message = AppResources.BluetoothConnectionCodeRequired + Environment.NewLine + AppResources.ToConnectTo + " " + SelectedNewDevice.DeviceName;
			PINDialog d = new PINDialog(m);
			d.OKed += PIN_OKed;
			d.Canceled += D_Canceled;
			await PopupNavigation.Instance.PushAsync(d, true);
		}

		private void D_Canceled(object sender, EventArgs e)
		{
			// Cancelling drops any link and clears the selection so the same device can be chosen
			// again.
			BLEComms.Helper.Disconnect();
			SelectedNewDevice = null;
			SetButtonEnables();
		}

		private async void PIN_OKed(object sender, PINDialogModel e)
		{
			BLEDevice device = e.Data as BLEDevice;
			device.PIN = e.EnteredPIN;
			IsScanning = false;
			IsBusy = true;
			SetButtonEnables();
			// Recorded so that a later BleBleakPair error reopens the PIN prompt for this device.
			_ConnectingDevice = device;
			Helper.Connect(device);
		}

		/// <summary>
		/// Target of the most recent connect attempt from any route; HandleConnectionError compares
		/// it with SelectedNewDevice.
		/// </summary>
		private BLEDevice _ConnectingDevice;

		BLEDevice _SelectedPairedDevice;
		public BLEDevice SelectedPairedDevice
		{
			get { return _SelectedPairedDevice; }
			set
			{
				// Choosing a stored device connects at once with the record as loaded, without
				// asking for a PIN.
				if (SetProperty(ref _SelectedPairedDevice, value))
				{
					if (SelectedPairedDevice!=null)
					{
						IsScanning = false;
						IsBusy = true;
						SetButtonEnables();
						_ConnectingDevice = SelectedPairedDevice;
						Helper.Connect(SelectedPairedDevice);
					}
				}
			}
		}

		public BLEDevice ConnectedDevice { get { return Helper.ConnectedDevice; } }
		public string ConnectedDeviceName { get { if (null == ConnectedDevice) return ""; return ConnectedDevice.DeviceName; } }
		public string ConnectedName { get { if (null == ConnectedDevice) return ""; return ConnectedDevice.Name; } }
		public string ConnectedSerialNumber { get { if (null == ConnectedDevice) return ""; return ConnectedDevice.SerialNumber; } }

		public ObservableCollection<BLEDevice> PairedDevices { get; set; }
		public ObservableCollection<BLEDevice> NewDevices { get; set; }

		/// <summary>
		/// Adapter state last reported by Helper.StatusChanged; both the Scan CanExecute and DoScan
		/// depend on it.
		/// </summary>
		private bool _ready;
		private void Helper_StatusChanged(bool on)
        {
			_ready = on;
			Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
			{
				Scan.ChangeCanExecute();
			});
		}

		/// <summary>
		/// Selections are cleared first; the null branch of each setter starts nothing, so this
		/// only resets state. The paired list is then rebuilt from storage, which also shows
		/// deletions made in PairInfo.
		/// </summary>
		public override async void Open(IPageContainer pageContainer, object page_data)
		{
			base.Open(pageContainer, page_data);
			isExecuting = false;
			SelectedNewDevice = null;
			SelectedPairedDevice = null;
			List<BLEDevice> devs = (await BLEDevice.GetDevices()).ToList();
			PairedDevices.Clear();
			foreach (var dev in devs) PairedDevices.Add(dev);
			OnPropertyChanged("ConnectedDevice");
			IsScanning = false;
			SetButtonEnables();
		}

		public override void Close()
		{
			// Leaving the page stops a running scan through the IsScanning setter.
			IsScanning = false;
			base.Close();
		}

		bool _IsScanning;
		public bool IsScanning
        {
			get { return _IsScanning; }
			set
			{
				// Side effects run only on a real change. Turning scanning off releases the
				// isExecuting guard and stops the Helper scan, whether the stop came from the
				// user, ScanDone, a selection or Close.
				if (SetProperty(ref _IsScanning, value))
				{
                    if (!_IsScanning) isExecuting = false;
					Scan.ChangeCanExecute();
                    if (!IsScanning) BLEComms.Helper.StopScan();
					OnPropertyChanged("ScanButtonText");
					SetButtonEnables();
				}
			}
        }

		public string ScanButtonText
        {
			get { if (IsScanning) return AppResources.StopScan; else return AppResources.Scan; }
        }

		/// <summary>
		/// Each scan starts with an empty NewDevices list. Adapter readiness and permissions are
		/// checked first, and any current connection is dropped before scanning. Results arrive
		/// later through ScanResult and ScanDone.
		/// </summary>
		private async void DoScan()
        {
			NewDevices.Clear();
			if (!_ready)
			{
				IsScanning = false;
				isExecuting = false;
				UserAlerts.AlertUser("Adapter not ready Bluetooth access", 5);
				return;
			}
			if (!await GetPermissions())
			{
				IsScanning = false;
				isExecuting = false;
				UserAlerts.AlertUser("Permissions prevent Bluetooth access", 5);
				return;
			}

			await BLEComms.Helper.Disconnect();
			IsScanning = true;
			SetButtonEnables();
			try
			{
				BLEComms.Helper.ScanNow(this);
			}
			catch (Exception e)
			{
				Log.Error("Scan Exception", e);
				UserAlerts.AlertUser("Adapter prevents Bluetooth access", 5);
			}
        }

		/// <summary>
		/// Checks five permissions in turn and requests any not yet granted. It returns true only
		/// when all five end up Granted; one refusal makes DoScan stop with an alert.
		/// </summary>
		private async Task<bool> GetPermissions()
		{
			Xamarin.Essentials.PermissionStatus status;
			status = await Xamarin.Essentials.Permissions.CheckStatusAsync<Xamarin.Essentials.Permissions.CalendarRead>();
			if (Xamarin.Essentials.PermissionStatus.Granted != status) status = await Xamarin.Essentials.Permissions.RequestAsync<Xamarin.Essentials.Permissions.CalendarRead>();
			Xamarin.Essentials.PermissionStatus status1 = status;
			status = await Xamarin.Essentials.Permissions.CheckStatusAsync<Xamarin.Essentials.Permissions.CalendarWrite>();
			if (Xamarin.Essentials.PermissionStatus.Granted != status) status = await Xamarin.Essentials.Permissions.RequestAsync<Xamarin.Essentials.Permissions.CalendarWrite>();
			Xamarin.Essentials.PermissionStatus status2 = status;
			status = await Xamarin.Essentials.Permissions.CheckStatusAsync<Xamarin.Essentials.Permissions.LocationWhenInUse>();
			if (Xamarin.Essentials.PermissionStatus.Granted != status) status = await Xamarin.Essentials.Permissions.RequestAsync<Xamarin.Essentials.Permissions.LocationWhenInUse>();
			Xamarin.Essentials.PermissionStatus status3 = status;
			status = await Xamarin.Essentials.Permissions.CheckStatusAsync<Xamarin.Essentials.Permissions.StorageRead>();
			if (Xamarin.Essentials.PermissionStatus.Granted != status) status = await Xamarin.Essentials.Permissions.RequestAsync<Xamarin.Essentials.Permissions.StorageRead>();
			Xamarin.Essentials.PermissionStatus status4 = status;
			status = await Xamarin.Essentials.Permissions.CheckStatusAsync<Xamarin.Essentials.Permissions.StorageWrite>();
			if (Xamarin.Essentials.PermissionStatus.Granted != status) status = await Xamarin.Essentials.Permissions.RequestAsync<Xamarin.Essentials.Permissions.StorageWrite>();
			Xamarin.Essentials.PermissionStatus status5 = status;
			if (status1 != Xamarin.Essentials.PermissionStatus.Granted || status2 != Xamarin.Essentials.PermissionStatus.Granted || status3 != Xamarin.Essentials.PermissionStatus.Granted || status4 != Xamarin.Essentials.PermissionStatus.Granted || status5 != Xamarin.Essentials.PermissionStatus.Granted)
				return false;
			return true;
		}

		public void ScanResult(BLEDevice device)
        {
			Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
			{
				// A found device is listed only if it matches neither a device already found in
				// this scan nor a paired one, on ConnectionId and DeviceType.
				BLEDevice d = NewDevices.FirstOrDefault(f => ((f.ConnectionId == device.ConnectionId) && (f.DeviceType == device.DeviceType)));
				if (null == d)
				{
                    d = PairedDevices.FirstOrDefault(f => ((f.ConnectionId == device.ConnectionId) && (f.DeviceType == device.DeviceType)));
                    if (null == d) NewDevices.Add(device);
                }
			});
        }

		public void ScanDone()
        {
			// Signals the end of the scan to the UI; the IsScanning setter resets isExecuting and
			// the buttons.
			Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
			{
				IsScanning = false;
				SetButtonEnables();
			});
        }

		/// <summary>
		/// NFC request objects and reply counters, kept from PrepareNFCMessages until NFCClosed
		/// reads them.
		/// </summary>
		CommonComms.Snapshot0 snapshot0;
		CommonComms.DeviceName deviceName;
		CommonComms.UnlockCode devicePIN;
		int _count_responses;
		int _expected_responses;
		/// <summary>
		/// Appends three requests to the base list and counts each in _expected_responses; each
		/// response handler increments _count_responses. Counters are reset on every read, so one
		/// tap's replies never count toward the next.
		/// </summary>
		public override List<ComplianceInterfaces.ICommsMessage> PrepareNFCMessages()
        {
			List<ComplianceInterfaces.ICommsMessage> l = base. PrepareNFCMessages();
			_count_responses = 0;
			_expected_responses = 0;
			snapshot0 = new CommonComms.Snapshot0();
			snapshot0.MessageResponse += Snapshot0_MessageResponse;
			_expected_responses++;
			l.Add(snapshot0);
			deviceName = new CommonComms.DeviceName();
			deviceName.MessageResponse += DeviceName_MessageResponse;
			_expected_responses++;
			l.Add(deviceName);
			devicePIN = new CommonComms.UnlockCode();
			devicePIN.MessageResponse += DevicePIN_MessageResponse;
			_expected_responses++;
			l.Add(devicePIN);
			return l;
		}

		private void DevicePIN_MessageResponse(ComplianceInterfaces.ICommsMessage m)
		{
			_count_responses++;
		}

		private void DeviceName_MessageResponse(ComplianceInterfaces.ICommsMessage m)
		{
			_count_responses++;
		}

		private void Snapshot0_MessageResponse(ComplianceInterfaces.ICommsMessage m)
		{
			_count_responses++;
			Log.Debug("Got device snapshot0 response " + (m as CommonComms.Snapshot0).DeviceType.Device);
		}

		public override void NFCClosed(ComplianceInterfaces.ICommsMessage failMessage)
		{
			Log.Debug("NFCClosed");
			isExecuting = false;
			// All three replies are needed: if only Snapshot0 and DeviceName answer, the count is
			// 2 against 3 and the communication-failed alert is shown.
			if (_count_responses >= _expected_responses)
			{
				// The NFC-reported device type is looked up among the known devices to learn
				// whether it supports BLE.
				IDevice d = DeviceFactory.Factory.Instance.Devices.FirstOrDefault(f => f.DeviceType == snapshot0.DeviceType.Device);
				if (null != d)
				{
					Log.Debug("Scanned " + d.Name);
					if (d.HasBLE)
					{
						// The BLE connection id is built from the NFC device id: "A1B2C3D4E5F6"
						// becomes "00000000-0000-0000-0000-a1b2c3d4e5f6".
						string id = "00000000-0000-0000-0000-" + snapshot0.DeviceID.Setting.ToLower();
						// The PIN comes from the UnlockCode reply, so an NFC pairing connects
						// without the PIN dialog.
						BLEDevice bleDevice = new BLEDevice { ConnectionId = id, PIN = devicePIN.Code.ToString(), Name = deviceName.Setting, SerialNumber = snapshot0.SerialNumber.Setting, DeviceType = d.DeviceType, DeviceName = d.Name };
						IsScanning = false;
						IsBusy = true;
						SetButtonEnables();
						_ConnectingDevice = bleDevice;
						Helper.Connect(bleDevice);
					}
					else
					{
						// A non-BLE device shows the NFC failure popup if one was reported,
						// otherwise a message naming the device.
						if (null != failMessage) NFCFailPopup.Show(failMessage); else UserAlerts.AlertUserWait(String.Format(AppResources.DeviceDoesNotHaveBLE, d.Name));
					}
				}
				else
				{
					UserAlerts.AlertUserWait(AppResources.DeviceNotKnown);
				}
			}
			else
			{
				UserAlerts.AlertUserWait(AppResources.DeviceCommunicationFailed);
			}

			base.NFCClosed(failMessage);
		}
	}
}
