/*
 * Drives the screen that lists pending setting changes on the current device and writes them to
 * the physical unit over NFC. Save triggers the NFC tap, and PrepareNFCMessages starts an exchange
 * with a single DeviceType request. Each response handler adds follow-up messages onto the message
 * it received and raises _expected_responses, while every handled response raises
 * _count_responses. A real device is checked by serial number and then sent only its changes. A
 * non-real device is read through Snapshot0 and SensorSnapshot, checked for sensor compatibility
 * and then sent its full setup plus its changes. NFCClosed compares the two counters and the wrong
 * or incompatible flags to choose the result popup and the next page.
 */
using System;
using System.Collections.Generic;
using Compliance;
using Compliance.ViewModels;
using ComplianceInterfaces;
using Xamarin.Forms;

namespace Compliance.ViewModels.Common
{
	public class ChangeSummaryViewModel : BaseViewWithBackAndNFC
    {
		/// <summary>
		/// Device rebuilt from the Snapshot0 and SensorSnapshot replies; only set on the
		/// non-real-device path.
		/// </summary>
		IDevice _device;
		bool _ClearLog;
		/// <summary>
		/// Responses handled so far in the current exchange; reaching _expected_responses marks the
		/// exchange as complete.
		/// </summary>
		int _count_responses;
		/// <summary>
		/// Starts at 1 for the DeviceType request, and each queued follow-up adds one, so the total
		/// grows while the exchange runs.
		/// </summary>
		int _expected_responses;
		/// <summary>
		/// Set when the device type or serial number read back differs from the current device;
		/// checked in NFCClosed before success.
		/// </summary>
		bool _wrong_device = false;
		/// <summary>
		/// Set when a sensor read from the unit fails DoesMatch against the current device's
		/// sensor; takes priority over every other outcome.
		/// </summary>
		bool _incompatible_device = false;
		/// <summary>
		/// Snapshot replies collected during the read, later assigned to _device.Messages.
		/// </summary>
		List<ICommsMessage> _received;
		public Command Save { get; set; }

		public bool ClearLog
		{
			get
			{
				return _ClearLog;
			}

			set
			{
				SetProperty(ref _ClearLog, value);
			}
		}

        public ChangeSummaryViewModel():base()
        {
			Title = Language.ResX.AppResources.Change_Summary;

			Exit = new Command(() =>
			{
				LoadHomeView(true);
			});

			Back = new Command(() =>
			{
				// Goes back to the maintenance detail page when the screen was opened from
				// maintenance, otherwise to the device settings page.
				if (Maintenance)
					_pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.Maintenance.MaintenanceDetail>());
				else
					_pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.Common.DeviceSettingView>(),true);
			});

			Save = new Command(() =>
			{
				TapForNFC.Execute(null);
			});
		}

		public bool Maintenance { get; set; }

		/// <summary>
		/// True only when running as the enforcer, the NFC communicator reports present, and the
		/// USB sensor state reports the lid flag set.
		/// </summary>
		bool IsDevicepresent()
		{
			if (ComplianceData.Globals.IsEnforcer && DependencyService.Get<NFCComms.IST25Communicator>().isPresent && USBComms.PingEnforcer.Instance.SensorState.State.Lid)
                return true;

			return false;
		}

		public override void Open(Interfaces.IPageContainer pageContainer, Object page_data)
        {
			// Set before base.Open runs.
			IgnoreLid = true;

			base.Open(pageContainer, page_data);

			// The page data is optional; anything other than null must be a boxed bool or the cast
			// throws.
			if (page_data == null)
				Maintenance = false;
			else
				Maintenance = (Boolean)(page_data);

			// The list and flag properties are computed from global device state, so bindings are
			// told to re-read them on every open.
			OnPropertyChanged("OldValues");
			OnPropertyChanged("NewValues");
			OnPropertyChanged("isNotRealDevice");
			OnPropertyChanged("isRealDevice");

		}

		/// <summary>
		/// Rebuilt on every read by concatenating each change's OldValue strings in the order of
		/// the device's Changes, so it lines up with NewValues.
		/// </summary>
		public List<string> OldValues
		{
			get
			{
				List<string> list = new List<string>();

				foreach (ISettingChanged c in CommonDevice.Globals.CurrentDevice.Changes)
					list.AddRange(c.OldValue);

				return list;
			}
		}

		public List<string> NewValues
		{
			get
			{
				List<string> list = new List<string>();

				foreach (ISettingChanged c in CommonDevice.Globals.CurrentDevice.Changes)
					list.AddRange(c.NewValue);

				return list;
			}
		}

		/// <summary>
		/// Called at the start of each NFC exchange, so it clears every counter, flag and the
		/// received list before queueing DeviceType as the only first message.
		/// </summary>
		public override List<ICommsMessage> PrepareNFCMessages()
		{
			_received = new List<ICommsMessage>();
			var list = base.PrepareNFCMessages();

			_count_responses = 0;
			_expected_responses = 1;
			_wrong_device = false;
			_incompatible_device = false;

			var dt = new CommonComms.DeviceType();
			dt.MessageResponse += Device_type_MessageResponse;
			list.Add(dt);

			return list;
		}



		/// <summary>
		/// Copies install time and serial number from each slot read off the unit into the current
		/// device's sensor for that slot and queues it to be sent. It then queues, as a fresh
		/// sendable, the current device's own message for each setup message type the read device
		/// reports. Each queued message adds one expected response.
		/// </summary>
		void AddAllSetupMessages(ICommsMessage m)
		{
			ComplianceDebug.Log.Debug("Adding all setup messages", nameof(AddAllSetupMessages));

			// new sensors not installed in the unit
			// add sensor comms to default install time
			for (int pos = 0; pos < _device.SensorSlots.Count; pos++)
			{
				var s = CommonDevice.SensorHelper.GetSlotCurrentSensor(CommonDevice.Globals.CurrentDevice, pos);
				var new_sensor = CommonDevice.SensorHelper.GetSlotCurrentSensor(_device, pos);

				// can't happen via UI - but could via maintenance
				s.InstallTime = new_sensor.InstallTime;
				s.SerialNumber = new_sensor.SerialNumber;

				// An empty or null serial from the unit is sent as "Invalid" rather than blank.
				if (string.IsNullOrEmpty(s.SerialNumber))
					s.SerialNumber = "Invalid";
				
				s.Sending = true;

				m.FollowUpMessages.Add(s);
				_expected_responses++;
				s.MessageResponse += Config_MessageResponse1;

				ComplianceDebug.Log.Debug("Adding sensor " + pos + " config ", nameof(AddAllSetupMessages));
			}

			foreach (var message in _device.DeviceSetupMessages)
			{
				var setup_message = CommonDevice.DeviceIdentification.GetDeviceMessage(CommonDevice.Globals.CurrentDevice, message.GetType());

				if (setup_message is CommonComms.SendableCommsMessage)
				{
					var scm = setup_message as CommonComms.SendableCommsMessage;
					scm.Sending = true;

					ComplianceDebug.Log.Debug("Adding " + scm.GetType().ToString(), nameof(AddAllSetupMessages));
					m.FollowUpMessages.Add(scm);
					// Existing handlers are stripped first so a message reused across exchanges is
					// counted once, by Sm_MessageResponse alone.
					scm.RemoveAllMessageResponseHandlers();
					scm.MessageResponse += Sm_MessageResponse;
					_expected_responses++;
				}
			}
		}


        void Config_MessageResponse1(ICommsMessage m)
        {
			m.MessageResponse -= Config_MessageResponse1;
			_count_responses++;

		}


		void Sm_MessageResponse(ICommsMessage m)
		{
			m.MessageResponse -= Sm_MessageResponse;
			_count_responses++;
		}


		/// <summary>
		/// Queues every sendable change on the current device as a follow-up of m, plus a ClearLog
		/// message when the user asked for it, adding one expected response per message.
		/// </summary>
		void AddChangedMessages(ICommsMessage m)
		{
			ComplianceDebug.Log.Debug("Adding changed setup messages", nameof(AddChangedMessages));

			foreach (var c in CommonDevice.Globals.CurrentDevice.Changes)
			{
				if (c is CommonComms.SendableCommsMessage)
				{
					// In maintenance, a changed sensor config gets a fresh install timestamp
					// before sending; other changes are sent as they are.
					if (Maintenance && c is CommonComms.SensorConfig)
                        {
						(c as CommonComms.SensorConfig).InstallTime = DateTime.Now.ToTimeStamp();

						var scm = c as CommonComms.SendableCommsMessage;
						ComplianceDebug.Log.Debug("Adding " + scm.GetType().ToString(), nameof(AddChangedMessages));
                        scm.MessageResponse += Comms_MessageResponse;
                        scm.Sending = true;
						m.FollowUpMessages.Add(scm);
						_expected_responses++;
					}
					else
					{
						var scm = c as CommonComms.SendableCommsMessage;
						ComplianceDebug.Log.Debug("Adding " + scm.GetType().ToString(), nameof(AddChangedMessages));
                        scm.MessageResponse += Comms_MessageResponse;
                        scm.Sending = true;
						m.FollowUpMessages.Add(scm);
						_expected_responses++;
					}
				}
			}

			if (ClearLog)
			{
				var clearlog = new CommonComms.ClearLog();
				ComplianceDebug.Log.Debug("Adding " + clearlog.GetType().ToString(), nameof(AddChangedMessages));
				clearlog.MessageResponse += Comms_MessageResponse;
				m.FollowUpMessages.Add(clearlog);
				_expected_responses++;
			}
		}



		/// <summary>
		/// The first reply of the exchange. A matching type branches on whether the current device
		/// is real: real devices are checked by serial number, others are read through Snapshot0. A
		/// type mismatch flags the wrong device and queues nothing more.
		/// </summary>
		void Device_type_MessageResponse(ICommsMessage m)
		{
			_count_responses++;
			m.MessageResponse -= Device_type_MessageResponse;

			ComplianceDebug.Log.Debug("Got device type response " + (m as CommonComms.DeviceType).Device, nameof(Device_type_MessageResponse));

			if ((m as CommonComms.DeviceType).Device == CommonDevice.Globals.CurrentDevice.DeviceType)
			{
				if (!CommonDevice.Globals.CurrentDevice.isRealDevice)
				{
					// test snowball sends fake serial number, so skip that check
					var message = new CommonComms.Snapshot0();
					message.MessageResponse += Snapshot0_MessageResponse;
					m.FollowUpMessages.Add(message);
					_expected_responses++;
				}
				else
				{

					var sn = new CommonComms.SerialNumber();
					sn.MessageResponse += Serial_MessageResponse;
					m.FollowUpMessages.Add(sn);
					_expected_responses++;
				}
			}
			else
			{
				ComplianceDebug.Log.Debug("Wrong device type", nameof(Device_type_MessageResponse));
				_wrong_device = true;
			}
		}


		/// <summary>
		/// Changes are only queued when the serial read from the unit equals the current device's;
		/// otherwise nothing is written.
		/// </summary>
		void Serial_MessageResponse(ICommsMessage m)
		{
			_count_responses++;
			m.MessageResponse -= Serial_MessageResponse;

			if ((m as CommonComms.SerialNumber).Setting == CommonDevice.Globals.CurrentDevice.SerialNumber)
			{
				AddChangedMessages(m);
			}
			else
			{
				ComplianceDebug.Log.Debug("Wrong device serial number", nameof(Serial_MessageResponse));
				_wrong_device = true;
			}
		}


		/// <summary>
		/// Builds a new device of the same runtime type as the current one, fills in serial and
		/// firmware version from the snapshot, and queues one SensorSnapshot per pair of slots. For
		/// example, 4 slots gives pos 0 and 2, so pairs 0 and 1 are requested and two responses are
		/// expected.
		/// </summary>
		void Snapshot0_MessageResponse(ICommsMessage m)
		{
			ComplianceDebug.Log.Debug("Got snapshot0 in ViewModel", nameof(Snapshot0_MessageResponse));
			m.MessageResponse -= Snapshot0_MessageResponse;
			_received.Add(m);
			_count_responses++;

			// probe wants slot0 to define how many sensors to ask for
			// so create sensors to read
			var snap0 = m as CommonComms.Snapshot0;
			_device = (IDevice)Activator.CreateInstance(CommonDevice.Globals.CurrentDevice.GetType());

			_device.DeviceModel = CommonDevice.Globals.CurrentDevice.DeviceModel;

			if (_device != null)
			{
				_device.SerialNumber = snap0.SerialNumber.Setting;
				_device.VersionNumber = snap0.VersionNumbers.FirmwareVersion;

				ComplianceDebug.Log.Debug("Got " + _device.Name + " serial " + _device.SerialNumber + " version " + _device.VersionNumber, nameof(Snapshot0_MessageResponse));

				for (int pos = 0; pos < _device.SensorSlots.Count; pos += 2)
				{
					var sensor = new CommonComms.SensorSnapshot() { SensorPair = (byte)(pos / 2) };
					sensor.MessageResponse += SensorSnapshot_MessageResponse;
					snap0.FollowUpMessages.Add(sensor);
					_expected_responses++;
				}

				ComplianceDebug.Log.Debug("Follow up " + _expected_responses, nameof(Snapshot0_MessageResponse));
			}
		}

		/// <summary>
		/// Acts only once the count catches up with the expected total, which on this path happens
		/// on the last sensor snapshot. Example: DeviceType and Snapshot0 give 2 responses, two
		/// pairs raise the expected total to 4, and the second snapshot brings the count to 4. The
		/// read device then takes the collected messages, and the setup and change messages are
		/// queued.
		/// </summary>
		void SensorSnapshot_MessageResponse(ICommsMessage m)
		{
			if (m is CommonComms.SensorSnapshot)
			{
				(m as CommonComms.SensorSnapshot).ResolveSensorDefinitions(_device);

				_received.Add(m);
				_count_responses++;

				ComplianceDebug.Log.Debug("Got sensorsnapshot " + (m as CommonComms.SensorSnapshot).SensorPair + " in ViewModel", nameof(SensorSnapshot_MessageResponse));
			}

			if (_count_responses == _expected_responses)
			{
				_device.Messages = _received;
				_device.ClearChanges();

                // Outside factory access, a negative DoesMatch result on any slot stops the
                // exchange before anything is queued, so nothing is written to the unit.
                if (!ComplianceData.Globals.IsFactoryAccess)
                {
                    // cannot setup older device on newer Compliance App
                    for (int pos = 0; pos < _device.SensorSlots.Count; pos++)
                    {
                        var ds = CommonDevice.SensorHelper.GetSlotCurrentSensor(_device, pos);
                        var cs = CommonDevice.SensorHelper.GetSlotCurrentSensor(CommonDevice.Globals.CurrentDevice, pos);

                        if (ds.DoesMatch(cs).Response<0)
                        {
                            ComplianceDebug.Log.Debug("Incompatible device: sensor " + (pos+1) + " does not match", nameof(SensorSnapshot_MessageResponse));
                            _incompatible_device = true;
                            return;
                        }
                    }
                }

				AddAllSetupMessages(m);
                AddChangedMessages(m);
			}
		}



		/// <summary>
		/// On a PumpConfig reply, copies its serial number into each PumpConfig among the current
		/// device's changes and queues that change for sending, adding one expected response each.
		/// </summary>
		void Pumpcomms_MessageResponse(ICommsMessage m)
		{
			ComplianceDebug.Log.Debug("Got response " + m.GetType().ToString(), nameof(Pumpcomms_MessageResponse));
			m.MessageResponse -= Pumpcomms_MessageResponse;
			_count_responses++;

			if (m is CommonComms.PumpConfig)
			{
				var sensor = m as CommonComms.PumpConfig;

                foreach (var c in CommonDevice.Globals.CurrentDevice.Changes)
                {
                    if (c is CommonComms.PumpConfig)
                    {
                        var send = c as CommonComms.PumpConfig;

                        (send as CommonComms.PumpConfig).SerialNumber = sensor.SerialNumber;

                        send.Sending = true;
                        send.MessageResponse += Pumpcomms_MessageResponse2;
                        (m as CommonComms.PumpConfig).FollowUpMessages.Add(send);
                        _expected_responses++;
                    }
                }
            }
		}


		void Pumpcomms_MessageResponse2(ICommsMessage m)
		{
			ComplianceDebug.Log.Debug("Got PumpConfig2 response " + m.GetType().ToString(), nameof(Pumpcomms_MessageResponse2));
			m.MessageResponse -= Pumpcomms_MessageResponse2;
			_count_responses++;
		}



		/// <summary>
		/// On a SensorConfig reply, finds the change with the same sensor number. If the sensor
		/// type differs, it is stamped with the current time and serial "Unknown". Otherwise it
		/// keeps the unit's install time and serial. It is then queued for sending.
		/// </summary>
		void Comms_MessageResponse1(ICommsMessage m)
		{
			ComplianceDebug.Log.Debug("Got response " + m.GetType().ToString(), nameof(Comms_MessageResponse1));
			m.MessageResponse -= Comms_MessageResponse1;
			_count_responses++;

			if (m is CommonComms.SensorConfig)
			{
				var sensor = m as CommonComms.SensorConfig;

				foreach (var c in CommonDevice.Globals.CurrentDevice.Changes)
				{
					if (c is CommonComms.SensorConfig)
					{
						var send = c as CommonComms.SensorConfig;

						if (send.SensorNumber == sensor.SensorNumber)
						{
							if (sensor.SensorType != send.SensorType)
							{ 
								// new sensor type, so use disconnected serial number with default install time
								send.InstallTime = DateTime.Now.ToTimeStamp();
								send.SerialNumber = "Unknown";
							}
							else
							{
								send.InstallTime = sensor.InstallTime;
								send.SerialNumber = sensor.SerialNumber;
							}
							send.Sending = true;
							send.MessageResponse += Config_MessageResponse;
							(m as CommonComms.SensorConfig).FollowUpMessages.Add(send);
							_expected_responses++;
						}
					}
				}
			}
		}


        void Config_MessageResponse(ICommsMessage m)
        {
			ComplianceDebug.Log.Debug("Got Config response " + m.GetType().ToString(), nameof(Config_MessageResponse));
			m.MessageResponse -= Config_MessageResponse;
			_count_responses++;
        }

		void Comms_MessageResponse(ICommsMessage m)
		{
			ComplianceDebug.Log.Debug("Got response " + m.GetType().ToString(), nameof(Comms_MessageResponse));
			m.MessageResponse -= Comms_MessageResponse;
			_count_responses++;
		}



		/// <summary>
		/// Outcome priority: incompatible, then wrong device, then all expected responses received,
		/// then the specific failed message, then a generic communication failure.
		/// </summary>
		public override void NFCClosed(ICommsMessage failMessage)
		{
			ComplianceDebug.Log.Debug("NFCClosed", nameof(NFCClosed));

			if(_incompatible_device)
				Popups.UserAlerts.AlertUserWait(Language.ResX.AppResources.IncompatibleDevice);
			else if(_wrong_device)
				Popups.UserAlerts.AlertUserWait(Language.ResX.AppResources.WrongDevice);
			else if(_count_responses >= _expected_responses)
			{
				// Subscribed before the alert is shown so navigation runs after the success popup
				// is dismissed.
				Rg.Plugins.Popup.Services.PopupNavigation.Instance.Popped += Instance_Popped;
				Popups.UserAlerts.AlertUser(Language.ResX.AppResources.SettingsUpdated, 3);

			}
			else if (failMessage != null)
				ComplianceLib.Popups.NFCFailPopup.Show(failMessage);
			else
				Popups.UserAlerts.AlertUserWait(Language.ResX.AppResources.DeviceCommunicationFailed);

			base.NFCClosed(failMessage);
		}

		/// <summary>
		/// Unsubscribes at once so later popups do not navigate again. Only real devices leave the
		/// page; the target depends on maintenance mode and the enforcer role.
		/// </summary>
		private void Instance_Popped(object sender, Rg.Plugins.Popup.Events.PopupNavigationEventArgs e)
		{
			Rg.Plugins.Popup.Services.PopupNavigation.Instance.Popped -= Instance_Popped;

			if (isRealDevice)
			{
				if (Maintenance)
					_pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.Maintenance.MaintenanceDetail>());
				else
				{
					if(ComplianceData.Globals.IsEnforcer)
                    {
                        LoadHomeView(false); // replace this to not lose previous BaseViewWithBack state
                        var list = ComplianceLib.ViewModels.Menu.Menu.GetMenu(ComplianceData.Globals.AccessLevel);
                        _pageContainer.PopupContent(PageFactory.Instance.GetView<ComplianceLib.Views.Menu.MenuView>(),list);
                    }
                    else
						_pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.Common.SingleDeviceSetup>());
				}
			}
		}

		public bool isRealDevice
		{
			get
			{
				return CommonDevice.Globals.CurrentDevice.isRealDevice;
			}
		}

		public bool isNotRealDevice
		{
			get
			{
				return !CommonDevice.Globals.CurrentDevice.isRealDevice;
			}
		}
	}
}
