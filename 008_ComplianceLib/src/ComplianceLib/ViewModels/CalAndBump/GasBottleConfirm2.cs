/*
 * A Xamarin.Forms view model for the screen shown before a calibration or bump step starts. Open
 * sets the title, prompt and bottle port from the current gas test. It then runs an NFC exchange
 * with the instrument: PrepareNFCMessages queues the first messages, and each response handler
 * counts its reply against an expected total and chains follow-up messages (snapshot, sensor
 * snapshots, calibration data, bump config, then the CalControl2 start built by StartAction).
 * NFCClosed compares the counts and then shows an alert, asks for another tap, or opens the valve
 * port and moves on. BuildSensorList turns the device's sensor slots into fresh air, zero and span
 * selections, which are packed into the bitmaps stored on the gas test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Xamarin.Forms;

using Compliance;
using Compliance.Data;
using Compliance.Interfaces;
using Compliance.ViewModels;
using Compliance.Popups;

using CommonComms;
using ComplianceInterfaces;
using ComplianceData;
using CommonDevice;
using NFCComms;

using Globals = CommonDevice.Globals;

namespace ComplianceLib.ViewModels.CalAndBump
{
  public class GasBottleConfirm2 : BaseViewWithBackAndNFC
  {
    public GasBottleConfirm2 ()
    {
      // If fresh air calibration was already done, the port is closed and the home view loaded
      // only from the second callback passed to AbortCalibration; the first callback is empty.
      this.Exit = new Command(() => {
        if (Globals.CurrentGasTest.DoneFreshAirCal) {
          AbortCalHelper h = new AbortCalHelper();
          h.AbortCalibration(() => {
          }, () => {
            ClosePort();
            this.LoadHomeView();
          });
        } else {
          ClosePort();
          this.LoadHomeView();
        }
      });

      // Any access level other than Factory returns to bottle selection. Factory access behaves
      // exactly like Exit.
      this.Back = new Command(() => {
        if (ComplianceData.Globals.AccessLevel != Password.PasswordUses.Factory) {
          _pageContainer.LoadContent(PageFactory.Instance.GetView<Views.CalAndBump.SelectGasBottle>());
        } else {
          if (Globals.CurrentGasTest.DoneFreshAirCal) {
            AbortCalHelper h = new AbortCalHelper();
            h.AbortCalibration(() => {
            }, () => {
              ClosePort();
              this.LoadHomeView();
            });
          } else {
            ClosePort();
            this.LoadHomeView();
          }
        }
      });
    }

    /// <summary>
    /// Set in Open and cleared in Close or when the lid flag drops; it stops the delayed NFC start
    /// and makes the lid handler act at most once.
    /// </summary>
    bool _isOpen;
    /// <summary>
    /// Port picked in Open and used by OpenPort when NFC completes; -1 means no valve is opened.
    /// </summary>
    int _bottle_port;

    /// <summary>
    /// Returns true only on enforcer hardware whose last reported sensor state has the lid flag
    /// set; otherwise false.
    /// </summary>
    bool IsDevicepresent() {

      if (ComplianceData.Globals.IsEnforcer) {
        IST25Communicator st25 = DependencyService.Get<IST25Communicator>();
        if (USBComms.PingEnforcer.Instance.SensorState.State.Lid) {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Open is async void, so the awaited zero-bottle load finishes before the port is stored and
    /// before the lid check and NFC timer run.
    /// </summary>
    public override async void Open(Compliance.Interfaces.IPageContainer pageContainer, object page_data)
    {
      base.Open(pageContainer, page_data);

      _isOpen = true;

      // store bottle to be used in calibration
      this.Bottle = Globals.CurrentGasTest.SelectedBottle;

      // find port in case is enforcer
      int bottle_port = -1;
      // Cleared so NFC handlers start with no device until PrepareNFCMessages or the Snapshot0
      // response sets one.
      _device = null;
      // A bump uses the port of the selected bottle index. A calibration takes the first pending
      // step in the order fresh air, zero, span 1, span 2. If no step is pending, the prompt is
      // left unchanged and the port stays -1.
      if (Globals.CurrentGasTest.IsBump) {
        base.Title = Language.ResX.AppResources.BumpTest;
        this.Prompt = Language.ResX.AppResources.PrePromptBump;
        if (Globals.CurrentGasTest.IsEnforcer) {
          bottle_port = Globals.CurrentGasTest.GetBottlePort(Globals.CurrentGasTest.BottleIndex);
        }
      } else {
        if (Globals.CurrentGasTest.IsFactory) {
          base.Title = Language.ResX.AppResources.FactoryCalibration;
        } else {
          base.Title = Language.ResX.AppResources.Calibration;
        }
        if (Globals.CurrentGasTest.DoFreshAirCal && !Globals.CurrentGasTest.DoneFreshAirCal) {
          this.Prompt = Language.ResX.AppResources.PrePromptFreshAir;
          // Port 0 maps to the FreshAir valve itself in OpenPort.
          bottle_port = 0;
        } else if (Globals.CurrentGasTest.DoZeroCal && !Globals.CurrentGasTest.DoneZeroCal) {
          // use any zeroing bottle
          this.Bottle = await GasBottle.LoadCO2ZeroBottle();
          if (Globals.CurrentGasTest.IsEnforcer) {
            bottle_port = Globals.CurrentGasTest.GetBottlePort(this.Bottle);
          }
          this.Prompt = Language.ResX.AppResources.PrePromptZero;
        } else if (Globals.CurrentGasTest.DoSpan1Cal && !Globals.CurrentGasTest.DoneSpan1Cal) {
          this.Prompt = Language.ResX.AppResources.PrePromptSpan;
          if (Globals.CurrentGasTest.IsEnforcer) {
            bottle_port = Globals.CurrentGasTest.GetBottlePort(Globals.CurrentGasTest.BottleIndex);
          }
        } else if (Globals.CurrentGasTest.DoSpan2Cal && !Globals.CurrentGasTest.DoneSpan2Cal) {
          this.Prompt = Language.ResX.AppResources.PrePromptSpan;
          if (Globals.CurrentGasTest.IsEnforcer) {
            bottle_port = Globals.CurrentGasTest.GetBottlePort(Globals.CurrentGasTest.BottleIndex);
          }
        }
      }
      _bottle_port = bottle_port;
      // An empty property name refreshes every binding, which is the only way the setter-less
      // ShowGasBottle, BottleName and BottleMixLabel get updated.
      OnPropertyChanged(string.Empty);

      if (IsDevicepresent()) {
        USBComms.PingEnforcer.Instance.EnforcerSensorUpdate += Instance_EnforcerSensorUpdate;
        this.ShowTap = false;
        // Returning false makes the timer fire once, one second later; the _isOpen check skips the
        // NFC start if the page closed in between.
        Xamarin.Forms.Device.StartTimer(new System.TimeSpan(0, 0, 1), () =>
        {
          if (_isOpen) {
            NFC.StartNFC();
          }
          return false;
        });
      } else {
        // Without the lid flag on an enforcer, NFC is not started automatically and the user is
        // shown the tap prompt.
        this.ShowTap = true;
      }
    }

    /// <summary>
    /// Acts only on enforcer hardware with a port of 0 or more. For example, port 2 opens valve
    /// FreshAir + 2, lights bottle LED 2 green and runs the pump at the configured speed.
    /// </summary>
    void OpenPort(int bottle_port)
    {
      _bottle_port = bottle_port;
      if (Globals.CurrentGasTest.IsEnforcer && bottle_port >= 0) {
        ComplianceDebug.Log.Debug("Opening port " + bottle_port.ToString(), "OpenPort", this);
        // Valves are numbered from FreshAir, so port n opens valve FreshAir + n. Ports below 0 open
        // nothing.
        USBComms.PingEnforcer.Instance.SwitchValve(USBComms.PingEnforcer.VALVES.FreshAir + bottle_port, true, true);
        USBComms.LEDController.Instance.SetBottleLED(bottle_port, USBComms.LEDController.LEDColours.Green, USBComms.LEDController.LEDStates.Normal);
        USBComms.PingEnforcer.Instance.PumpSpeed(ComplianceData.Globals.EnforcerSetup.PumpSpeed);
      }
    }

    /// <summary>
    /// Turns off all valves and the pump on an enforcer and does nothing otherwise; every path that
    /// leaves or fails calls it.
    /// </summary>
    void ClosePort()
    {
      if (Globals.CurrentGasTest.IsEnforcer) {
        USBComms.PingEnforcer.Instance.SwitchOffValvesAndPump();
      }
    }

    /// <summary>
    /// Clearing _isOpen first stops a pending timer from starting NFC. Unsubscribing stops later
    /// lid events from navigating home after the page has gone.
    /// </summary>
    public override void Close()
    {
      _isOpen = false;
      if (ComplianceData.Globals.IsEnforcer) {
        USBComms.PingEnforcer.Instance.EnforcerSensorUpdate -= Instance_EnforcerSensorUpdate;
      }
      base.Close();
    }

    void Instance_EnforcerSensorUpdate(USBComms.EnforcerSensorStatus s)
    {
      // _isOpen is cleared before posting, so further updates with the lid flag false are ignored.
      // Closing the port and navigating run on the main thread.
      if (s.State.Lid == false && _isOpen) {
        _isOpen = false;
        Xamarin.Essentials.MainThread.BeginInvokeOnMainThread(() =>
        {
          ClosePort();
          this.LoadHomeView();
        });
      }
    }

    #region Visibility
    bool _ShowTap;
    /// <summary>
    /// True when the user has to present the instrument manually: no lid flag at open, an
    /// unfinished step, or a failed exchange.
    /// </summary>
    public bool ShowTap {
      get {
        return _ShowTap;
      }
      set {
        SetProperty(ref _ShowTap, value);
      }
    }

    /// <summary>
    /// The selected bottle, or the zero bottle during a zero step; null blanks both labels.
    /// </summary>
    Compliance.Data.GasBottle Bottle { get; set; }

    string _Prompt;
    public string Prompt {
      get {
        return _Prompt;
      }
      set {
        SetProperty(ref _Prompt, value);
      }
    }

    string _Prompt2;
    public string Prompt2 {
      get {
        return _Prompt2;
      }
      set {
        SetProperty(ref _Prompt2, value);
      }
    }

    /// <summary>
    /// True for a bump or the zero and span steps, so no bottle name is shown during fresh air.
    /// </summary>
    public bool ShowGasBottle {
      get {
        return (Globals.CurrentGasTest.IsBump || Globals.CurrentGasTest.CalStep == CalSteps.Zero || Globals.CurrentGasTest.CalStep == CalSteps.Span1 || Globals.CurrentGasTest.CalStep == CalSteps.Span2);
      }
    }

    /// <summary>
    /// Empty when there is no bottle or when ShowGasBottle is false; BottleMixLabel follows the
    /// same rule.
    /// </summary>
    public string BottleName {
      get {
        if (Bottle == null) {
          return "";
        }
        if (ShowGasBottle) {
          return Bottle.Name;
        } else {
          return "";
        }
      }
    }

    public string BottleMixLabel {
      get {
        if (Bottle == null) {
          return "";
        }
        if (ShowGasBottle) {
          return Bottle.MixLabel;
        } else {
          return "";
        }
      }
    }

    #endregion

    #region NFC
    /// <summary>
    /// Each handler adds one to _count_responses, and each queued message with a counting handler
    /// adds one to _expected_responses. NFCClosed treats the exchange as complete only when the
    /// count reaches the expected total.
    /// </summary>
    int _count_responses, _expected_responses;
    Snapshot0 Snapshot0;
    /// <summary>
    /// Messages collected here become the device's Messages when it is stored as the current
    /// device.
    /// </summary>
    List<ICommsMessage> _received;
    List<SensorSnapshot> SensorSnapshots;
    IDevice _device;
    /// <summary>
    /// Set when the type or serial read back does not match the current device; NFCClosed checks it
    /// before anything else.
    /// </summary>
    bool _wrong_device;

    /// <summary>
    /// Counters and flags are reset on each NFC session. On an enforcer, a device that is not real
    /// or has no stored Snapshot0 is re-read from Snapshot0; otherwise its stored messages are
    /// reused and the start action is queued at once. On other hardware, type and serial are read
    /// to confirm identity for a known real device in a calibration step other than fresh air; any
    /// other case does a full Snapshot0 read.
    /// </summary>
    public override List<ICommsMessage> PrepareNFCMessages()
    {
      _received = new List<ICommsMessage>();
      List<ICommsMessage> l = base.PrepareNFCMessages();
      _count_responses = 0;
      _expected_responses = 0;
      _wrong_device = false;
      if (ComplianceData.Globals.IsEnforcer) {
        IST25Communicator st25 = DependencyService.Get<IST25Communicator>();
        _device = Globals.CurrentDevice;
        bool die = false;
        if (!_device.isRealDevice) {
          ComplianceDebug.Log.Debug("Trying to cal/bump non-real device - re-read", "PrepareNFCMessages", this);
          die = true;
        }
        else if (CommonDevice.DeviceIdentification.GetDeviceMessage<CommonComms.Snapshot0>(Globals.CurrentDevice) == null) {
          ComplianceDebug.Log.Debug("Trying to cal/bump device with no snapshot0 - re-read", "PrepareNFCMessages", this);
          die = true;
        }
        if (die) {
          Snapshot0 = new CommonComms.Snapshot0();
          Snapshot0.MessageResponse += Snapshot0_MessageResponse;
          l.Add(Snapshot0);
          _expected_responses++;
        }
        else {
          _received = _device.Messages;
          st25.LockAbort = true;
          List<ICommsMessage> action_list = StartAction(null);
          if (action_list.Count > 0) {
            l.AddRange(action_list);
            _expected_responses += action_list.Count;
          }
        }
      }
      else {
        // v2
        _device = Globals.CurrentDevice;
        // Identity is checked only when a real device with a stored Snapshot0 exists, the test is
        // not a bump and the step is not fresh air; every other case falls through to a full read.
        if (_device != null && _device.isRealDevice && !Globals.CurrentGasTest.IsBump && Globals.CurrentGasTest.CalStep != CalSteps.FreshAir &&
            CommonDevice.DeviceIdentification.GetDeviceMessage<CommonComms.Snapshot0>(Globals.CurrentDevice) != null)
        {
          _received = _device.Messages;
          _wrong_device = false;
          DeviceType dt = new DeviceType();
          dt.MessageResponse += Device_type_MessageResponse;
          l.Add(dt);
          _expected_responses++;
          SerialNumber sn = new SerialNumber();
          sn.MessageResponse += Device_serial_MessageResponse;
          l.Add(sn);
          _expected_responses++;
          // Returning here keeps Snapshot0 out of the queue.
          return l;
        }
        Snapshot0 = new CommonComms.Snapshot0();
        Snapshot0.MessageResponse += Snapshot0_MessageResponse;
        l.Add(Snapshot0);
        _expected_responses++;
      }
      return l;
    }

    int _device_type;
    /// <summary>
    /// Handlers unsubscribe so the same message object cannot call them again. The type is stored
    /// for the serial handler to compare.
    /// </summary>
    void Device_type_MessageResponse(ICommsMessage m)
    {
      m.MessageResponse -= Device_type_MessageResponse;
      _device_type = (m as DeviceType).Device;
      ComplianceDebug.Log.Debug("Got device type response " + (m as DeviceType).Device.ToString(), "Device_type_MessageResponse", this);
      _count_responses++;
    }
    string _device_serial;
    bool _finished;

    /// <summary>
    /// Expects the type response to have arrived first, because it compares _device_type. On a
    /// match after fresh air, a CalControl2 read (Sending false) fetches the pending result;
    /// otherwise the start action is queued. On a mismatch, _wrong_device is set and nothing more
    /// is queued.
    /// </summary>
    void Device_serial_MessageResponse(ICommsMessage m)
    {
      m.MessageResponse -= Device_serial_MessageResponse;
      _device_serial = (m as SerialNumber).Setting;
      ComplianceDebug.Log.Debug("Got device serial response " + _device_serial, "Device_serial_MessageResponse", this);
      _count_responses++;
      var snapshot = CommonDevice.DeviceIdentification.GetDeviceMessage<Snapshot0>(Globals.CurrentDevice);
      if (_device_type == Globals.CurrentDevice.DeviceType
          && _device_serial.Equals(snapshot.SerialNumber.Setting)) {
        if (Globals.CurrentGasTest.DoneFreshAirCal) {
          ComplianceDebug.Log.Debug("Sending message to fetch cal result", "Device_serial_MessageResponse", this);
          CalControl2 sensor_cmd = new CalControl2();
          sensor_cmd.Sending = false;
          sensor_cmd.MessageResponse += Cal2result_MessageResponse;
          m.FollowUpMessages.Add(sensor_cmd);
          _expected_responses++;
        } else {
          List<ICommsMessage> action_list = StartAction(null);
          if (action_list.Count > 0) {
            m.FollowUpMessages.AddRange(action_list);
            _expected_responses += action_list.Count;
          }
        }
      } else {
        _wrong_device = true;
      }

    }
    /// <summary>
    /// The device model is picked by the reported type; if there is none, no follow-ups are queued,
    /// so the counts match and NFCClosed reports an unsupported device. Follow-ups are an RTC set
    /// when the clock is off by more than 10 s (e.g. 15 s), one SensorSnapshot per pair of slots (5
    /// slots give pairs 0, 1 and 2), one CalibrationData per slot for calibrations only, and
    /// finally BumpConfig.
    /// </summary>
    void Snapshot0_MessageResponse(ICommsMessage m)
    {
      ComplianceDebug.Log.Debug("Got snapshot0 in ViewModel", "Snapshot0_MessageResponse", this);

      _received.Add(m);

      _count_responses++;

      SensorSnapshots = new List<SensorSnapshot>();
      _device = DeviceFactory.Factory.Instance.Devices.FirstOrDefault(f => f.DeviceType == Snapshot0.DeviceType.Device);
      if (_device != null) {
        _device.SerialNumber = Snapshot0.SerialNumber.Setting;
        _device.VersionNumber = Snapshot0.VersionNumbers.FirmwareVersion;
        
        ComplianceDebug.Log.Debug("Got " + _device.Name + " serial " + _device.SerialNumber + " version " + _device.VersionNumber.ToString(), "Snapshot0_MessageResponse", this);

        if (Math.Abs(Snapshot0.RTC.DateTime.Subtract(DateTime.Now).TotalSeconds) > 10) {
          RTC set_rtc = new RTC();
          set_rtc.DateTime = DateTime.Now;
          set_rtc.Sending = true;
          set_rtc.MessageResponse += Rtc_MessageResponse;
          Snapshot0.FollowUpMessages.Add(set_rtc);
          _expected_responses++;
        }
        int snc = 0;
        for (int i = 0; i < _device.SensorSlots.Count; i += 2)
        {
          SensorSnapshot s = new SensorSnapshot() { SensorPair = (byte)(i / 2) };
          SensorSnapshots.Add(s);
          s.MessageResponse += SensorSnapshot_MessageResponse;
          Snapshot0.FollowUpMessages.Add(s);
          snc++;
        }
        _expected_responses += snc;
        int cdc = 0;
        if (!Globals.CurrentGasTest.IsBump)
        {
          // Cleared first, so the gas test holds calibration data from this read only.
          Globals.CurrentGasTest.CalibrationData.Clear();
          for (int j = 0; j < _device.SensorSlots.Count; j++)
          {
            CalibrationData cd = new CalibrationData();
            cd.Sending = false;
            cd.SensorNumber = (byte)j;
            // Factory calibrations request type 0x00; all others request 0x01.
            cd.CalibrationType = (byte)(Globals.CurrentGasTest.IsFactory ? 0x00 : 0x01);
            cd.MessageResponse += CalibrationData_MessageResponse;
            Snapshot0.FollowUpMessages.Add(cd);
            cdc++;
          }
        }
        _expected_responses += cdc;
        BumpConfig bc = new BumpConfig();
        bc.MessageResponse += BumpConfig_MessageResponse;
        Snapshot0.FollowUpMessages.Add(bc);
        _expected_responses++;
      }
    }

    void Rtc_MessageResponse(ICommsMessage m)
    {
      m.MessageResponse -= Rtc_MessageResponse;
      _count_responses++;
    }

    /// <summary>
    /// Each reply is added to the gas test's calibration data as it arrives.
    /// </summary>
    void CalibrationData_MessageResponse(ICommsMessage m)
    {
      ComplianceDebug.Log.Debug("Got calibration data for  " + (m as CalibrationData).SensorNumber.ToString(), "CalibrationData_MessageResponse", this);
      m.MessageResponse -= CalibrationData_MessageResponse;
      Globals.CurrentGasTest.CalibrationData.Add(m as CalibrationData);
      _count_responses++;
    }

    /// <summary>
    /// BumpConfig is queued last among the snapshot follow-ups. Here the device is committed as the
    /// real current device with the collected messages before StartAction, because BuildSensorList
    /// reads Globals.CurrentDevice.
    /// </summary>
    void BumpConfig_MessageResponse(ICommsMessage m)
    {
      _count_responses++;
      _received.Add(m);

      m.MessageResponse -= BumpConfig_MessageResponse;

      _device.Messages = _received;
      // mark as a real device
      _device.isRealDevice = true;
      Globals.SetCurrentDevice(_device);
      _device.ClearChanges();

      List<ICommsMessage> action_list = StartAction(m);
      if (action_list.Count > 0) {
        m.FollowUpMessages.AddRange(action_list);
        _expected_responses += action_list.Count;
      }
    }

    /// <summary>
    /// Sets _finished, rebuilds the sensor lists from the current device and stores the three
    /// bitmaps on the gas test. It returns one CalControl2 start command if any sensor is selected,
    /// or an empty list otherwise, so callers add nothing to the expected count.
    /// </summary>
    List<ICommsMessage> StartAction(ICommsMessage m)
    {
      List<ICommsMessage> l = new List<ICommsMessage>();

      _finished = true;
      BuildSensorList();
      Globals.CurrentGasTest.FreshAirMap = SensorMap;
      Globals.CurrentGasTest.ZeroMap = ZeroSensorMap;
      Globals.CurrentGasTest.SpanMap = SpanSensorMap;

      if (IsSensorSelected) {

        if (Globals.CurrentGasTest.IsBump || Globals.CurrentGasTest.CalStep == CalSteps.Span1 || Globals.CurrentGasTest.CalStep == CalSteps.Span2) {
          ComplianceDebug.Log.Debug("Sending message to start span/bump action for sensors " + Globals.CurrentGasTest.SpanMap.ToString("X2"), "StartAction", this);
        } else if (Globals.CurrentGasTest.CalStep == CalSteps.Zero) {
          ComplianceDebug.Log.Debug("Sending message to start zero action for sensors " + Globals.CurrentGasTest.ZeroMap.ToString("X2"), "StartAction", this);
        } else {
          ComplianceDebug.Log.Debug("Sending message to start fresh air action for sensors " + Globals.CurrentGasTest.FreshAirMap.ToString("X2"), "StartAction", this);
        }

        ComplianceDebug.Log.Debug("Sending message to start action", "StartAction", this);
        CalControl2 cmd = Globals.CurrentGasTest.BuildCalControl2Message();
        cmd.MessageResponse += Cal2_MessageResponse;
        l.Add(cmd);

      } else {
        ComplianceDebug.Log.Debug("No sensors to calibrate/bump with this bottle", "StartAction", this);
      }

      return l;
    }
    /// <summary>
    /// _finished takes the device's IsFinished value. If it is not finished, nothing is queued and
    /// NFCClosed asks for another tap. A finished result is recorded: on success the next action is
    /// started, and on failure an end message sized by the slot count is queued.
    /// </summary>
    void Cal2result_MessageResponse(ICommsMessage m)
    {
      m.MessageResponse -= Cal2result_MessageResponse;
      ComplianceDebug.Log.Debug("Got cal control 2 results response " + (m as CalControl2).Sequence.ToString("X2"), "Cal2result_MessageResponse", this);
      _count_responses++;
      CalControl2 sensor_cmd = m as CalControl2;
      _finished = sensor_cmd.IsFinished;
      if (_finished) {
        Globals.CurrentGasTest.AddCalCtrl2Result(m as CalControl2);
        if (!sensor_cmd.IsFailed) {
          List<ICommsMessage> action_list = StartAction(null);
          if (action_list.Count > 0) {
            m.FollowUpMessages.AddRange(action_list);
            _expected_responses += action_list.Count;
          }
        }
        else {
          CalControl2 end_cmd = CalControl2.CalEndMessage(CommonDevice.Globals.CurrentDevice.SensorSlots.Count, Globals.CurrentGasTest.IsBump, Globals.CurrentGasTest.IsFactory);
          end_cmd.MessageResponse += Calend_MessageResponse;
          _expected_responses++;
          m.FollowUpMessages.Add(end_cmd);
        }
      }
    }

    void Calend_MessageResponse(ICommsMessage m)
    {
      m.MessageResponse -= Calend_MessageResponse;
      _count_responses++;
    }

    /// <summary>
    /// Each acknowledged start command is added to the gas test's CalControl2Starts list.
    /// </summary>
    void Cal2_MessageResponse(ICommsMessage m)
    {
      Globals.CurrentGasTest.CalControl2Starts.Add(m as CalControl2);
      m.MessageResponse -= Cal2_MessageResponse;
      ComplianceDebug.Log.Debug("Got cal control 2 response " + (m as CalControl2).Sequence.ToString("X2"), "Cal2_MessageResponse", this);
      _count_responses++;
    }

    /// <summary>
    /// Resolves the pair's sensor definitions against _device. Either sensor needing zero gas sets
    /// DoZeroCal; this handler never clears it.
    /// </summary>
    void SensorSnapshot_MessageResponse(ICommsMessage m)
    {
      if (m is SensorSnapshot) {
        (m as SensorSnapshot).ResolveSensorDefinitions(_device);
        // work out if we need a zero gas bottle
        if ((m as SensorSnapshot).Sensor0.SensorDefinition.NeedsZeroGas) {
          Globals.CurrentGasTest.DoZeroCal = true;
        }
        if ((m as SensorSnapshot).Sensor1.SensorDefinition.NeedsZeroGas) {
          Globals.CurrentGasTest.DoZeroCal = true;
        }
        _received.Add(m);
        _count_responses++;
        ComplianceDebug.Log.Debug("Got sensorsnapshot " + (m as SensorSnapshot).SensorPair.ToString() + " in ViewModel", "SensorSnapshot_MessageResponse", this);
        if (Globals.CurrentGasTest.DoZeroCal) {
          ComplianceDebug.Log.Debug("Zero cal needed", "SensorSnapshot_MessageResponse", this);
        }
      }
    }

    /// <summary>
    /// Checks run in this order: wrong device, then a complete exchange, then an incomplete one.
    /// The complete path commits the device and then chooses: unfinished step (alert, tap again),
    /// failed last result (CalFailed page), no selected sensors (back to bottle selection), or
    /// opening the port and loading the Bumping page. The early returns skip base.NFCClosed.
    /// </summary>
    public override async void NFCClosed(ICommsMessage failMessage)
    {
      ComplianceDebug.Log.Debug("NFCClosed", "NFCClosed", this);
      if (_wrong_device) {
        UserAlerts.AlertUserWait(Language.ResX.AppResources.WrongDevice);
        ClosePort();
      }
      else if (_count_responses >= _expected_responses) {
        if (_device == null) {
          UserAlerts.AlertUserWait(Language.ResX.AppResources.UnsupportedDeviceType);
          ClosePort();
        } else {
          _device.Messages = _received;
          // mark as a real device
          _device.isRealDevice = true;
          await Globals.SetCurrentDevice(_device);
          _device.ClearChanges();
          if (IsSensorSelected) {
            if (!_finished) {
              ComplianceDebug.Log.Debug("Cal not finished", "NFCClosed", this);
              if (Globals.CurrentGasTest.IsBump) {
                UserAlerts.AlertUserWait(Language.ResX.AppResources.BumpTestNotFinished);
              } else {
                UserAlerts.AlertUserWait(Language.ResX.AppResources.CalibrationNotFinished);
              }
              this.ShowTap = true;
              return;
            } else {
              if (Globals.CurrentGasTest.CalControl2Results.Count > 0) {
                // Only the most recent result decides whether the failure page is shown; the
                // command is passed to that page.
                CalControl2 cmd = Globals.CurrentGasTest.CalControl2Results.LastOrDefault();
                if (cmd.IsFailed) {
                  ClosePort();
                  _pageContainer.LoadContent(PageFactory.Instance.GetView<Views.CalAndBump.CalFailed>(), cmd);
                  return;
                }
              }
            }
            OpenPort(_bottle_port);
            _pageContainer.LoadContent(PageFactory.Instance.GetView<Views.CalAndBump.Bumping>());
          } else {
            UserAlerts.AlertUserWait(Language.ResX.AppResources.NoSensorsToTest);
            ClosePort();
            _pageContainer.LoadContent(PageFactory.Instance.GetView<Views.CalAndBump.SelectGasBottle>());
          }
        }
      } else {
        if (failMessage != null) {
          ClosePort();
          ComplianceLib.Popups.NFCFailPopup.Show(failMessage);
        }
        else {
          ClosePort();
          UserAlerts.AlertUserWait("Communication with device failed to complete");
        }
        this.ShowTap = true;
      }
      base.NFCClosed(failMessage);
    }

    #endregion

    #region Sensor Lists
    List<SelectableSensor> _SensorList;
    /// <summary>
    /// Reading any of the three lists while it is null rebuilds all three together.
    /// </summary>
    public List<SelectableSensor> SensorList {
      get {
        if (_SensorList == null) {
          BuildSensorList();
        }
        return _SensorList;
      }
      set {
        _SensorList = value;
      }
    }

    List<SelectableSensor> _ZeroSensorList;
    public List<SelectableSensor> ZeroSensorList {
      get {
        if (_ZeroSensorList == null) {
          BuildSensorList();
        }
        return _ZeroSensorList;
      }
      set {
        _ZeroSensorList = value;
      }
    }

    List<SelectableSensor> _SpanSensorList;
    public List<SelectableSensor> SpanSensorList {
      get {
        if (_SpanSensorList == null) {
          BuildSensorList();
        }
        return _SpanSensorList;
      }
      set {
        _SpanSensorList = value;
      }
    }

    bool _IsSensorSelected;
    /// <summary>
    /// Set by BuildSensorList when any slot has a pending fresh air or span action.
    /// </summary>
    public bool IsSensorSelected {
      get {
        return _IsSensorSelected;
      }
      set {
        SetProperty(ref _IsSensorSelected, value);
      }
    }

    /// <summary>
    /// Bit i is set when list item i is selected. Each pass shifts right and sets bit 7, so after
    /// eight passes item 0 sits in bit 0. With items 0 and 2 selected: 0x80, 0x40, 0xA0, then five
    /// shifts give 0x05. Items past the eighth are ignored. The getter reads the backing list
    /// directly, so BuildSensorList must already have run.
    /// </summary>
    public byte SensorMap {
      get {
        byte SensorMap = 0;
        for (int i = 0; i < 8; i++) {
          SensorMap = (byte)(SensorMap >> 1);
          if (i < _SensorList.Count) {
            if (_SensorList[i].Selected) {
              SensorMap = (byte)(SensorMap | 0x80);
            }
          }
        }
        return SensorMap;
      }
    }

    /// <summary>
    /// Same packing as SensorMap, built from the zero list.
    /// </summary>
    public byte ZeroSensorMap {
      get {
        byte SensorMap = 0;
        for (int i = 0; i < 8; i++) {
          SensorMap = (byte)(SensorMap >> 1);
          if (i < _ZeroSensorList.Count) {
            if (_ZeroSensorList[i].Selected) {
              SensorMap = (byte)(SensorMap | 0x80);
            }
          }
        }
        return SensorMap;
      }
    }

    /// <summary>
    /// Same packing as SensorMap, built from the span list.
    /// </summary>
    public byte SpanSensorMap {
      get {
        byte SensorMap = 0;
        for (int i = 0; i < 8; i++) {
          SensorMap = (byte)(SensorMap >> 1);
          if (i < _SpanSensorList.Count) {
            if (_SpanSensorList[i].Selected) {
              SensorMap = (byte)(SensorMap | 0x80);
            }
          }
        }
        return SensorMap;
      }
    }

    /// <summary>
    /// Adds one entry per slot to all three lists at the same index, with sensor equal to the slot
    /// index. Slots with no sensor type, a null config or an unknown definition get blank,
    /// unselected entries. cal1 means fresh air is pending; cal2 means a bottle is selected, it can
    /// calibrate this sensor and the sensor has not been spanned.
    /// </summary>
    void BuildSensorList() {
      _SensorList = new List<SelectableSensor>();
      _ZeroSensorList = new List<SelectableSensor>();
      _SpanSensorList = new List<SelectableSensor>();
      int sensor = 0;
      IsSensorSelected = false;

      foreach (ISensorSlot slot in Globals.CurrentDevice.SensorSlots) {

        var config = SensorHelper.GetSlotCurrentSensor(Globals.CurrentDevice, sensor);
        if (config?.SensorType > 0) {

          CommonDevice.SensorDefinition sd = SensorDefinitions.Sensors.FirstOrDefault(f => f.ID == config.SensorType);
          if (sd != null) {

            String label = sd.Label;
            // Gas sensors get the configured gas name appended to the label.
            if (sd is ComplianceInterfaces.IGasSensorDefinition) {
              label = label + " (" + config.GasName + ")";
            }

            bool cal1 = false;
            bool cal2 = false;

            if (Globals.CurrentGasTest.DoFreshAirCal) {
              cal1 = !Globals.CurrentGasTest.DoneFreshAirCal;
            }
            if (Globals.CurrentGasTest.SelectedBottle == null) {
              cal2 = false;
            } else if (Globals.CurrentGasTest.CanCalibrateSensor(config, sd)) {
              cal2 = !Globals.CurrentGasTest.SensorHasBeenSpanned(sensor);
            }

            // On an enforcer, a bump and any step other than FreshAir keep only the span action,
            // and the FreshAir step keeps only the fresh air action.
            if (ComplianceData.Globals.IsEnforcer) {
              // v3 bump is all or nothing
              if (Globals.CurrentGasTest.IsBump) {
                cal1 = false;
              } else if (Globals.CurrentGasTest.CalStep == CalSteps.FreshAir) {
                cal2 = false;
              } else {
                cal1 = false;
              }
            }
            if (cal1 || cal2) {
              IsSensorSelected = true;
            }

            // Sensors that need zero gas carry cal1 in the zero list instead of the fresh air
            // list; the span list always carries cal2.
            _SensorList.Add(new SelectableSensor() { SensorSlot = sensor, Number = (sensor + 1).ToString(), Label = label, Selected = sd.NeedsZeroGas ? false : (cal1) });
            _ZeroSensorList.Add(new SelectableSensor() { SensorSlot = sensor, Number = (sensor + 1).ToString(), Label = label, Selected = sd.NeedsZeroGas ? (cal1) : false });
            _SpanSensorList.Add(new SelectableSensor() { SensorSlot = sensor, Number = (sensor + 1).ToString(), Label = label, Selected = cal2 });
          } else {
            _SensorList.Add(new SelectableSensor() { SensorSlot = sensor, Number = (sensor + 1).ToString(), Label = "", Selected = false });
            _ZeroSensorList.Add(new SelectableSensor() { SensorSlot = sensor, Number = (sensor + 1).ToString(), Label = "", Selected = false });
            _SpanSensorList.Add(new SelectableSensor() { SensorSlot = sensor, Number = (sensor + 1).ToString(), Label = "", Selected = false });
          }
          sensor++;
        } else {
          _SensorList.Add(new SelectableSensor() { SensorSlot = sensor, Number = (sensor + 1).ToString(), Label = "", Selected = false });
          _ZeroSensorList.Add(new SelectableSensor() { SensorSlot = sensor, Number = (sensor + 1).ToString(), Label = "", Selected = false });
          _SpanSensorList.Add(new SelectableSensor() { SensorSlot = sensor, Number = (sensor + 1).ToString(), Label = "", Selected = false });
          sensor++;
        }
      }

      // Logs each list as slot numbers with Y or N, e.g. "FA: 1(Y),2(N),".
      StringBuilder sb = new StringBuilder();
      sb.Append("FA: ");
      foreach (SelectableSensor ss in _SensorList) {
        sb.Append(ss.Number);
        sb.Append("(" + (ss.Selected ? "Y" : "N") + ")");
        sb.Append(",");
      }
      ComplianceDebug.Log.Debug(sb.ToString(), "BuildSensorList", this);
      sb = new StringBuilder();
      sb.Append("Z: ");
      foreach (SelectableSensor ss in _ZeroSensorList) {
        sb.Append(ss.Number);
        sb.Append("(" + (ss.Selected ? "Y" : "N") + ")");
        sb.Append(",");
      }
      ComplianceDebug.Log.Debug(sb.ToString(), "BuildSensorList", this);
      sb = new StringBuilder();
      sb.Append("S: ");
      foreach (SelectableSensor ss in _SpanSensorList) {
        sb.Append(ss.Number);
        sb.Append("(" + (ss.Selected ? "Y" : "N") + ")");
        sb.Append(",");
      }
      ComplianceDebug.Log.Debug(sb.ToString(), "BuildSensorList", this);
    }
    #endregion
  }
}
