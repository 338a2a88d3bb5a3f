/*
 * Sets up one calibration or bump step for the current gas test and starts it on the device over
 * NFC. Open picks the title, prompt and bottle for the first unfinished step. On an Enforcer it
 * also opens the matching valve, lights the bottle LED and sets the pump speed, and if the lid is
 * open it starts NFC after one second. PrepareNFCMessages queues the reads, and each response
 * handler counts its reply against _expected_responses, adding follow-up messages as it goes.
 * NFCClosed compares the two counts, then stores the device and moves on to Bumping, or reports
 * the failure.
 */
using System;
using System.Collections.Generic;
using Compliance.Data;
using Compliance.Interfaces;
using Xamarin.Forms;
using ComplianceDebug;
using ComplianceInterfaces;
using NFCComms;
using Compliance.ViewModels;
using ResX = Language.ResX;
using Compliance.Popups;
using Xamarin.Essentials;
using DeviceFactory;
using System.Linq;
using CommonComms;
using CommonDevice;
using ComplianceLib.Popups;
using ComplianceLib.Views.CalAndBump;
using USBComms;

namespace ComplianceLib.ViewModels.CalAndBump
{
	public class GasBottleConfirm : BaseViewWithBackAndNFC
	{
		public GasBottleConfirm()
		{
			Exit = new Command(() => {
				LoadHomeView();
			});
			Back = new Command(() =>
			{
				// Back returns to bottle selection unless the access level is Factory, which goes
				// straight home.
				if(ComplianceData.Globals.AccessLevel != ComplianceData.Password.PasswordUses.Factory){
						_pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<Views.CalAndBump.SelectGasBottle>());
				}else{
					LoadHomeView();
				}
			});
		}

		/// <summary>
		/// Returns true only on an Enforcer whose last sensor state reports the lid open; otherwise
		/// Open shows the tap prompt instead of starting NFC.
		/// </summary>
		bool IsDevicepresent()
		{
			if(ComplianceData.Globals.IsEnforcer){
				IST25Communicator communicator = DependencyService.Get<IST25Communicator>(); 
				if(PingEnforcer.Instance.SensorState.State.Lid){
					return true;
				}
			}
			return false;
		}
		bool _isOpen;
		public override async void Open(IPageContainer pageContainer, Object page_data)
		{
			base.Open(pageContainer, page_data);
			_isOpen = true;
			Bottle = Globals.CurrentGasTest.SelectedBottle;
			// -1 means no valve is opened. 0 is the fresh air port, and bottles sit one port above
			// their BottleIndex: BottleIndex 2 gives bottle_index 3 and valve FreshAir+3.
			int bottle_index = -1;
			_device = null;
			if(Globals.CurrentGasTest.IsBump){
				Title = ResX.AppResources.BumpTest;
				Prompt = ResX.AppResources.PrePromptBump;
				if(Globals.CurrentGasTest.IsEnforcer){
					bottle_index = Globals.CurrentGasTest.BottleIndex + 1;
				}
			}else{
				if(Globals.CurrentGasTest.IsFactory)
					Title = ResX.AppResources.FactoryCalibration;
				else
					Title = ResX.AppResources.Calibration;
				// Steps are tried in the order fresh air, zero, span 1, span 2, and the first one
				// that is requested but not done wins. If none matches, Prompt is left unset here.
				if(Globals.CurrentGasTest.DoFreshAirCal && !Globals.CurrentGasTest.DoneFreshAirCal){
					Prompt = ResX.AppResources.PrePromptFreshAir;
					bottle_index = 0;
				}else if(Globals.CurrentGasTest.DoZeroCal && !Globals.CurrentGasTest.DoneZeroCal){
					// The zero step swaps in the CO2 zero bottle, and on an Enforcer its port
					// comes from GetBottlePort rather than BottleIndex.
					Bottle = await GasBottle.LoadCO2ZeroBottle();
					if(Globals.CurrentGasTest.IsEnforcer){
						bottle_index = Globals.CurrentGasTest.GetBottlePort(Bottle);
					}
					Prompt = ResX.AppResources.PrePromptZero;
				}else if(Globals.CurrentGasTest.DoSpan1Cal && !Globals.CurrentGasTest.DoneSpan1Cal){
					Prompt = ResX.AppResources.PrePromptSpan;
					if(Globals.CurrentGasTest.IsEnforcer){
						bottle_index = Globals.CurrentGasTest.BottleIndex + 1;
					}
				}else if(Globals.CurrentGasTest.DoSpan2Cal && !Globals.CurrentGasTest.DoneSpan2Cal){
					Prompt = ResX.AppResources.PrePromptSpan;
					if(Globals.CurrentGasTest.IsEnforcer){
						bottle_index = Globals.CurrentGasTest.BottleIndex + 1;
					}
				}
			}
			if(Globals.CurrentGasTest.IsEnforcer && bottle_index>=0){
				Log.Debug("Opening port "+bottle_index.ToString());
				// The valve is found by adding bottle_index to the byte value of FreshAir, so the
				// ports must follow FreshAir in that enum order.
				PingEnforcer.Instance.SwitchValve((PingEnforcer.VALVES)((byte)PingEnforcer.VALVES.FreshAir + bottle_index),true,true);
				LEDController.Instance.SetBottleLED(bottle_index, LEDController.LEDColours.Yellow, LEDController.LEDStates.Normal);
				PingEnforcer.Instance.PumpSpeed(ComplianceData.Globals.EnforcerSetup.PumpSpeed); 
			}
			OnPropertyChanged(string.Empty);
			// Lid updates are subscribed only when the lid is already open. The one-second timer
			// returns false, so NFC is started once.
			if(IsDevicepresent()){
				PingEnforcer.Instance.EnforcerSensorUpdate += Instance_EnforcerSensorUpdate;
				ShowTap = false;
				Xamarin.Forms.Device.StartTimer(new TimeSpan(0,0,1), () => 
				{
					NFC.StartNFC();
					return false; // True = Repeat again, False = Stop the timer
				});

			}else{
				ShowTap = true;
			}
		}
		public override void Close()
		{
			_isOpen = false;
			if(ComplianceData.Globals.IsEnforcer){
				PingEnforcer.Instance.EnforcerSensorUpdate -= Instance_EnforcerSensorUpdate;
			}
			base.Close();
		}
		private void Instance_EnforcerSensorUpdate(EnforcerSensorStatus s)
		{
			// Closing the drawer while this page is open abandons the step and goes home. _isOpen
			// is cleared first, so this happens once.
			if(s.State.Lid == false){
				//The drawer has been closed
				if(_isOpen){
					_isOpen = false;
					MainThread.BeginInvokeOnMainThread(() =>
					{
						LoadHomeView();

					});
				}
			}
		}
		bool _ShowTap;
		public bool ShowTap{ get => _ShowTap; set => SetProperty(ref _ShowTap, value); }

		private GasBottle Bottle {get;set;}
		string _Prompt;
		public string Prompt{ get => _Prompt; set => SetProperty(ref _Prompt, value); }
		string _Prompt2;
		public string Prompt2{ get => _Prompt2; set => SetProperty(ref _Prompt2, value); }

		/// <summary>
		/// False on the fresh air step, which makes BottleName and BottleMixLabel empty.
		/// </summary>
		public bool ShowGasBottle{ 
			get {
				return (Globals.CurrentGasTest.IsBump 
					|| Globals.CurrentGasTest.CalStep == CalSteps.Zero 
					|| Globals.CurrentGasTest.CalStep == CalSteps.Span1 
					|| Globals.CurrentGasTest.CalStep == CalSteps.Span2); 
			}
		}
		public string BottleName{ 
			get 
			{
				if(Bottle == null)
					return "";
				if(ShowGasBottle)
					return Bottle.Name;
				return "";
			}
		}
		public string BottleMixLabel{ 
			get 
			{ 
				if(Bottle == null)
					return "";
				if(ShowGasBottle)
					return Bottle.MixLabel; 
				return "";
			}
		}

		/// <summary>
		/// Each handler adds one to _count_responses, and each queued message adds one to
		/// _expected_responses. NFCClosed treats the exchange as complete once the count reaches
		/// the expected total.
		/// </summary>
		int _count_responses;
		int _expected_responses;
		Snapshot0 Snapshot0;
		List<ICommsMessage> _received;
		/// <summary>
		/// There are three paths. On an Enforcer the device is already current, so only the start
		/// message is queued, and only if a sensor is selected. For a calibration step other than
		/// fresh air with a stored Snapshot0, the device type and serial number are read to confirm
		/// it is the same device, and the method returns early. Otherwise a full Snapshot0 read is
		/// queued, and its handler adds the rest.
		/// </summary>
		public override List<ICommsMessage> PrepareNFCMessages()
		{
			_received = new List<ICommsMessage>();
			List<ICommsMessage> messages = base.PrepareNFCMessages();
			_count_responses = 0;
			_expected_responses = 0;
			_wrong_device = false;
			if(ComplianceData.Globals.IsEnforcer){
				IST25Communicator communicator = DependencyService.Get<IST25Communicator>(); 
				_device = Globals.CurrentDevice;
				_received = _device.Messages;
				communicator.LockAbort = true;
				ICommsMessage message = StartAction(null);
				if(message != null){
					messages.Add(message);
					_expected_responses++;
				}
			}else{
				_device = Globals.CurrentDevice;

				if(_device != null 
					&& Globals.CurrentGasTest.IsBump == false 
					&& Globals.CurrentGasTest.CalStep != CalSteps.FreshAir 
					&& DeviceIdentification.GetDeviceMessage<Snapshot0>(Globals.CurrentDevice) != null){
					_received = _device.Messages;
					_wrong_device = false;
					// The type is queued before the serial because the serial handler compares
					// against _device_type.
					CommonComms.DeviceType DeviceType_1 = new CommonComms.DeviceType();
					DeviceType_1.MessageResponse += Device_type_MessageResponse;
					messages.Add(DeviceType_1);
					_expected_responses++;
					SerialNumber SerialNumber_1 = new SerialNumber();
					SerialNumber_1.MessageResponse += Device_serial_MessageResponse;
					messages.Add(SerialNumber_1);
					_expected_responses++;
					return messages;
				}
			 
				Snapshot0 = new Snapshot0();
				Snapshot0.MessageResponse += Snapshot0_MessageResponse;
				messages.Add(Snapshot0);
				_expected_responses++;
			}
			return messages;
		}
		int _device_type;
		string _device_serial;
		private void Device_type_MessageResponse(ICommsMessage m)
		{

			m.MessageResponse -= Device_type_MessageResponse;
			_device_type = (m as CommonComms.DeviceType).Device;
			Log.Debug("Got device type response "+(m as CommonComms.DeviceType).Device.ToString());
			_count_responses++;
		}
		private void Device_serial_MessageResponse(ICommsMessage m)
		{
			m.MessageResponse -= Device_serial_MessageResponse;
			_device_serial = (m as SerialNumber).Setting;
			Log.Debug("Got device serial response "+_device_serial);
			_count_responses++;
			Snapshot0 snapshot0 = DeviceIdentification.GetDeviceMessage<Snapshot0>(Globals.CurrentDevice);
			// When the device matches, the start message rides as a follow-up to the serial reply
			// and raises the expected count. A mismatch sets _wrong_device, which NFCClosed
			// reports before anything else.
			if(_device_type == Globals.CurrentDevice.DeviceType && _device_serial.Equals(snapshot0.SerialNumber.Setting)){
				ICommsMessage message = StartAction(null);
				if(message != null){
					m.FollowUpMessages.Add(message);
					_expected_responses++;
				}
			}else{
				_wrong_device = true;
			}
		}

		List<SensorSnapshot> SensorSnapshots;
		private void Snapshot0_MessageResponse(ICommsMessage m)
		{
			Log.Debug("Got snapshot0 in ViewModel");
			_received.Add(m);
			_count_responses++;
			SensorSnapshots = new List<SensorSnapshot>();
			// The device model is chosen by the type in Snapshot0. If no model matches, no
			// follow-ups are queued, the count of 1 meets the expected 1, and NFCClosed reports an
			// unsupported device.
			_device = DeviceFactory.Factory.Instance.Devices.FirstOrDefault(f => f.DeviceType == Snapshot0.DeviceType.Device);
			if(_device != null){
				_device.SerialNumber = Snapshot0.SerialNumber.Setting;
				_device.VersionNumber = Snapshot0.VersionNumbers.FirmwareVersion;
				Log.Debug("Got "+_device.Name+" serial "+_device.SerialNumber+" version "+_device.VersionNumber.ToString());
				// The device clock is reset if it is more than 10 seconds off in either direction;
				// a device 15 seconds behind gives |−15| > 10, so an RTC write is queued.
				if(Math.Abs(Snapshot0.RTC.DateTime.Subtract(DateTime.Now).TotalSeconds) > 10){
					RTC rtc = new RTC();
					rtc.DateTime = DateTime.Now;
					rtc.Sending = true;
					rtc.MessageResponse += Rtc_MessageResponse;
					Snapshot0.FollowUpMessages.Add(rtc);
					_expected_responses++;
				}
				// One SensorSnapshot is queued for each pair of slots. With 4 slots, i takes 0 and
				// 2, giving pairs 0 and 1; with 5 slots it takes 0, 2 and 4, giving pairs 0, 1 and
				// 2.
				for(int i=0;i<_device.SensorSlots.Count;i+=2){
					SensorSnapshot s = new SensorSnapshot(){
						SensorPair = (byte)(i/2)
					};
					SensorSnapshots.Add(s);
					s.MessageResponse += SensorSnapshot_MessageResponse;
					Snapshot0.FollowUpMessages.Add(s);
					_expected_responses++;
				}

				// Calibration data is read for every slot only when calibrating. The shared list
				// is cleared first so entries from an earlier read do not remain. Type 0 is
				// requested for factory calibration and 1 otherwise.
				if(Globals.CurrentGasTest.IsBump == false){
					Globals.CurrentGasTest.CalibrationData.Clear();
					for(int i=0;i<_device.SensorSlots.Count;i++){
						CalibrationData s = new CalibrationData();
						s.Sending = false;
						s.SensorNumber = (byte)(i);
						s.CalibrationType = Globals.CurrentGasTest.IsFactory ? (byte)0 : (byte)1;
						s.MessageResponse += CalibrationData_MessageResponse;
						Snapshot0.FollowUpMessages.Add(s);
						_expected_responses++;
					}
				}
				// BumpConfig is queued after the snapshot and calibration reads, and its handler
				// commits the device and starts the action.
				BumpConfig bumpconfig = new BumpConfig();
				bumpconfig.MessageResponse += BumpConfig_MessageResponse;
				Snapshot0.FollowUpMessages.Add(bumpconfig);
				_expected_responses++;
			}
		}
		private void Rtc_MessageResponse(ICommsMessage m)
		{
			m.MessageResponse -= Rtc_MessageResponse;
			_count_responses++;
		}
		private void CalibrationData_MessageResponse(ICommsMessage m)
		{

			Log.Debug("Got calibration data for  "+(m as CalibrationData).SensorNumber.ToString());
			m.MessageResponse -= CalibrationData_MessageResponse;
			Globals.CurrentGasTest.CalibrationData.Add(m as CalibrationData);
			_count_responses++;
		}
		/// <summary>
		/// The device is made current before StartAction, because BuildSensorList reads the slots
		/// of Globals.CurrentDevice.
		/// </summary>
		private void BumpConfig_MessageResponse(ICommsMessage m)
		{
            _count_responses++;
            _received.Add(m);
			m.MessageResponse -= BumpConfig_MessageResponse;
            _device.Messages = _received;
            _device.isRealDevice = true;
            Globals.SetCurrentDevice(_device);
            _device.ClearChanges();
			ICommsMessage message = StartAction(m);
			if(message != null){
				m.FollowUpMessages.Add(message);
				_expected_responses++;
			}
		}

		/// <summary>
		/// Rebuilds the sensor selection and stores its bit map on the gas test. It returns a
		/// BumpControl only when at least one sensor is selected; on null the caller queues nothing
		/// and the expected count stays unchanged.
		/// </summary>
		private ICommsMessage StartAction(ICommsMessage m)
		{
			BuildSensorList();
			Globals.CurrentGasTest.SensorMap = SensorMap;
			if(IsSensorSelected){
				if(Globals.CurrentGasTest.IsBump || Globals.CurrentGasTest.CalStep == CalSteps.Span1 || Globals.CurrentGasTest.CalStep == CalSteps.Span2 ) {
					Log.Debug("Sending message to start span/bump action for sensors "+Globals.CurrentGasTest.SensorMap.ToString("X2"));
				}else if(Globals.CurrentGasTest.CalStep == CalSteps.Zero){
					Log.Debug("Sending message to start zero action for sensors "+Globals.CurrentGasTest.SensorMap.ToString("X2"));
				}else{//Fresh Air
					Log.Debug("Sending message to start fresh air action for sensors "+Globals.CurrentGasTest.SensorMap.ToString("X2"));
				}
				Log.Debug("Sending message to start action");
				CommonComms.BumpControl bumpControl = Globals.CurrentGasTest.BuildBumpControlMessage();
				bumpControl.MessageResponse += Bmp_MessageResponse;
				return bumpControl;
			}else{
				Log.Debug("No sensors to calibrate/bump with this bottle");
				return null;
			}
		}
		private void Bmp_MessageResponse(ICommsMessage m)
		{
			// Each start reply is kept in BumpControlStarts on the gas test.
			Globals.CurrentGasTest.BumpControlStarts.Add(m as CommonComms.BumpControl);
			m.MessageResponse -= Bmp_MessageResponse;
			Log.Debug("Got bump control response "+(m as CommonComms.BumpControl).Control.ToString("X2"));
			_count_responses++;
		}

		private void SensorSnapshot_MessageResponse(ICommsMessage m)
		{
			// A sensor in either half of the pair that needs zero gas turns DoZeroCal on; this
			// handler only ever sets it to true.
			if(m is SensorSnapshot){
				(m as SensorSnapshot).ResolveSensorDefinitions(_device);
				if((m as SensorSnapshot).Sensor0.SensorDefinition.NeedsZeroGas){
					Globals.CurrentGasTest.DoZeroCal = true;
				}
				if((m as SensorSnapshot).Sensor1.SensorDefinition.NeedsZeroGas){
					Globals.CurrentGasTest.DoZeroCal = true;
				}
				_received.Add(m);
				_count_responses++;

				Log.Debug("Got sensorsnapshot "+(m as SensorSnapshot).SensorPair.ToString()+" in ViewModel");
				if(Globals.CurrentGasTest.DoZeroCal){
					Log.Debug("Zero cal needed");
				}
			}
		}

		IDevice _device;
		bool _wrong_device;
		/// <summary>
		/// The checks run in order: wrong device, then all replies counted, then failMessage. For
		/// example, a Snapshot0 read with 4 slots during calibration, with no clock reset, expects
		/// 1 + 2 + 4 + 1 + 1 = 9 replies, including the start message.
		/// </summary>
		public override async void NFCClosed(ICommsMessage failMessage)
        {
			Log.Debug("NFCClosed");
			if(_wrong_device){
				UserAlerts.AlertUserWait(ResX.AppResources.WrongDevice);
			}else if (_count_responses >= _expected_responses)
			{
				//All received
				if(_device == null){
					UserAlerts.AlertUserWait(ResX.AppResources.UnsupportedDeviceType);
				}else{
					_device.Messages = _received;
					_device.isRealDevice = true;
					await Globals.SetCurrentDevice(_device);
					_device.ClearChanges();
					// IsSensorSelected comes from the BuildSensorList call made in StartAction.
					if(IsSensorSelected){
						_pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<Views.CalAndBump.Bumping>());
					}else{
						UserAlerts.AlertUserWait(ResX.AppResources.NoSensorsToTest);
						_pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<Views.CalAndBump.SelectGasBottle>());
					}
				}
			}else if(failMessage != null){
				NFCFailPopup.Show(failMessage);
				ShowTap = true;
			}else{
				UserAlerts.AlertUserWait("Communication with device failed to complete");
				ShowTap = true;
			}
            base.NFCClosed(failMessage);
        }

		List<SelectableSensor> _SensorList;
		public List<SelectableSensor> SensorList{ 
			// The list is built on first read if nothing has built it yet.
			get { if(_SensorList == null){ BuildSensorList();} return _SensorList; } 
			set { _SensorList = value; }
		}
		bool _IsSensorSelected;
		public bool IsSensorSelected { get => _IsSensorSelected; set => SetProperty(ref _IsSensorSelected, value); }
		/// <summary>
		/// Bit i is set when slot i is selected. Each pass shifts right and sets bit 7, so after 8
		/// passes slot 0 ends up in bit 0. With slots 0 and 2 selected the result is 0x05, and
		/// slots past the eighth are ignored.
		/// </summary>
		public byte SensorMap
		{
			get{
				byte map = 0;
				for(int i=0;i<8;i++){
					map = (byte)(map >> 1);
					if(i < _SensorList.Count && _SensorList[i].Selected){
						map = (byte)(map | 0x80);
					}
				}
				return map;
			}
		}
		/// <summary>
		/// Adds one entry per slot in slot order, so the list index equals the slot number. Slots
		/// that are empty or hold an unknown sensor get a blank, unselected entry.
		/// </summary>
		private void BuildSensorList()
		{
			_SensorList = new List<SelectableSensor>();
			int i=0;
			IsSensorSelected = false;
			foreach(ISensorSlot s in Globals.CurrentDevice.SensorSlots){
				SensorConfig c = SensorHelper.GetSlotCurrentSensor(CommonDevice.Globals.CurrentDevice,i);
				if(c?.SensorType > 0){
					SensorDefinition sensor_def = CommonDevice.SensorDefinitions.Sensors.FirstOrDefault(f=>f.ID == c.SensorType);
					if(sensor_def != null){
						bool disabled = false;
						if(Globals.CurrentGasTest.IsBump || Globals.CurrentGasTest.CalStep == CalSteps.Span1 || Globals.CurrentGasTest.CalStep == CalSteps.Span2 ) {
							//Any sensor can be bumped or span calibrated
						}else if(Globals.CurrentGasTest.CalStep == CalSteps.Zero){
							//Only sensors which need zero gas can be zero calibrated
							if(sensor_def.NeedsZeroGas == false){
								disabled = true;
							}

						}else if(Globals.CurrentGasTest.CalStep == CalSteps.FreshAir){//Fresh Air
							//Sensors which need zero gas can only be zero calibrated
							if(sensor_def.NeedsZeroGas){
								disabled = true;
							}
						}
						string label = sensor_def.Label;
						// Gas sensors show their gas after the label, as Label (GasName).
						if(sensor_def is IGasSensorDefinition){
							label += " ("+c.GasName+")";
						}

						bool selected = false;

						// Zero and fresh air steps select every sensor that is not disabled, as
						// does having no bottle; otherwise the bottle must suit the sensor.
						// IsSensorSelected is set only by a sensor that is not disabled.
						if(!Globals.CurrentGasTest.IsBump && (Globals.CurrentGasTest.CalStep == CalSteps.Zero || Globals.CurrentGasTest.CalStep == CalSteps.FreshAir)) 
						{
							IsSensorSelected |= !disabled;
							selected = !disabled;
						}else if(Globals.CurrentGasTest.SelectedBottle == null){
							IsSensorSelected = true;
							selected = !disabled;
						}else if(Globals.CurrentGasTest.CanCalibrateSensor(c,sensor_def)){
							IsSensorSelected = true;
							selected = !disabled;
						}
						SelectableSensor selectableSensor = new SelectableSensor(){
							SensorSlot = i, 
							Number = (i+1).ToString(), 
							Label = label, 
							Selected = selected
						};
						_SensorList.Add(selectableSensor);
					}else{
						_SensorList.Add(new SelectableSensor(){ SensorSlot = i, Selected = false, Number = (i+1).ToString(), Label = "" });
					}
				}else{
					SelectableSensor selectableSensor = new SelectableSensor(){
						SensorSlot = i,
						Selected = false,
						Number = (i+1).ToString(), 
						Label = "", 
					};
					_SensorList.Add(selectableSensor);
				}
				i++;
			}
		}
	}
}
