/*
 * Builds and shows per-sensor calibration results for the current gas test, then reads the final
 * calibration state back from the instrument over NFC. The Results getter lazily turns the
 * CalControl2Starts records into one CalResultSensor per active slot. It counts the points added
 * against the points expected, and Next is enabled only when enough points exist. Next either goes
 * straight to the results page in enforcer mode or starts an NFC read. In that read,
 * PrepareNFCMessages and the response handlers chain device type, serial, CalControl2 and end
 * messages while sharing response counters. NFCClosed then compares those counters, stores the
 * received messages on the device, fills pre-cal values through ProcessCalResults and picks the
 * next page or an alert.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Xamarin.Forms;
using ComplianceDebug;
using Compliance;
using Compliance.Interfaces;
using Compliance.Data;
using Compliance.Popups;
using CommonComms;
using CommonDevice;
using ComplianceInterfaces;

namespace ComplianceLib.ViewModels.CalAndBump
{
    public class CalResult2 : Compliance.ViewModels.BaseViewWithBackAndNFC
    {
        bool _EnableNext;
        public bool EnableNext
        {
            get { return _EnableNext; }
            set
            {
                // SetProperty returns true only when the value really changed, so ChangeCanExecute
                // runs only then; it makes Next re-read its can-execute predicate, which returns
                // EnableNext, so the button state follows this property.
                if (SetProperty(ref _EnableNext, value))
                {
                    Next.ChangeCanExecute();
                }
            }
        }

        bool _ShowCalibrateOther;
        public bool ShowCalibrateOther
        {
            get { return _ShowCalibrateOther; }
            set { SetProperty(ref _ShowCalibrateOther, value); }
        }

        public Command Calibrate { get; set; }
        public Command Next { get; set; }

        public CalResult2()
        {
            // Factory tests and normal tests share this page and differ here only in the title.
            if (Globals.CurrentGasTest.IsFactory)
            {
                Title = Language.ResX.AppResources.FactoryCalibration;
            }
            else
            {
                Title = Language.ResX.AppResources.Calibration;
            }

            // AbortCalHelper is given two callbacks: the first does nothing and the second returns
            // to the home view.
            Exit = new Command(() =>
            {
                var ach = new AbortCalHelper();
                ach.AbortCalibration(() =>
                {
                }, () =>
                {
                    LoadHomeView();
                });
            });

            Back = new Command(() =>
            {
                // In enforcer mode Back does nothing, so the user cannot step back to the bumping
                // page from here.
                if (!ComplianceData.Globals.IsEnforcer)
                {
                    _pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.CalAndBump.Bumping>());
                }
            });

            //Next pick up results from device
            Next = new Command(() =>
            {
                // In enforcer mode the results are already on hand, so the CalResultInfo built by
                // Results is passed straight to ZeroResults; otherwise TapForNFC starts the read
                // set up by PrepareNFCMessages and finished in NFCClosed.
                if (ComplianceData.Globals.IsEnforcer)
                {
                    _pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.CalAndBump.ZeroResults>(), CalResultInfo);
                }
                else
                {
                    TapForNFC.Execute(0);
                }
            }, () => { return EnableNext; });

            Calibrate = new Command(() =>
            {
                // This clears the span flag and rewinds the step to Span1 before choosing a bottle,
                // so another span calibration starts from the beginning.
                Globals.CurrentGasTest.DoneSpan1Cal = false;
                Globals.CurrentGasTest.CalStep = CalSteps.Span1;
                // Bottle selection is opened with the current device as its page data; Calibrate
                // can run only while DoSpan1Cal is set.
                _pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.CalAndBump.SelectGasBottle>(), Globals.CurrentDevice);
            }, () => { return Globals.CurrentGasTest.DoSpan1Cal; });
        }
        /// <summary>
        /// Clearing _isOpen stops the one-shot timer queued in Open from executing Next after the
        /// page has been closed.
        /// </summary>
        public override void Close()
        {
            base.Close();
            _isOpen = false;
        }


        bool _isOpen;
        /// <summary>
        /// Open is async void, so the caller does not wait for the enforcer setup load or the flush
        /// call to finish.
        /// </summary>
        public override async void Open(IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);
            // Nulling the cached list makes the next read of Results rebuild it from the current
            // gas test instead of reusing an earlier run.
            _results = null;
            _isOpen = true;

            ShowCalibrateOther = !Globals.CurrentGasTest.IsEnforcer;
            // An empty property name tells bindings that every property changed, so the bound
            // Results getter runs again and rebuilds the list.
            OnPropertyChanged(string.Empty);

            //Pick up the enforcer cal results
            if (ComplianceData.Globals.IsEnforcer)
            {
                var enforcer = await Compliance.Data.EnforcerSetup.Load();

                // The flush time comes from the loaded setup and falls back to 10 when no value is
                // available, for example when the setup is null.
                USBComms.PingEnforcer.Instance.FreshAirFlush(enforcer?.FinalFlushTime ?? 10);

                // The timer fires once after one second, because the callback returns false; Next
                // runs only if the page is still open at that moment.
                Xamarin.Forms.Device.StartTimer(new TimeSpan(0, 0, 1), () =>
                {
                    if (_isOpen)
                    {
                        Next.Execute(null);
                    }
                    return false;
                });
            }
        }

        /// <summary>
        /// Walks the slots by index and counts those whose current sensor has a SensorType above
        /// zero; a null sensor config gives a null comparison and is not counted. For example,
        /// slots with types 3, 0, 5 and no config give 2.
        /// </summary>
        int CountActiveSensors()
        {
            int slot_no = 0;
            int activeSensorCount = 0;
            foreach (var slot in Globals.CurrentDevice.SensorSlots)
            {
                if (SensorHelper.GetSlotCurrentSensor(Globals.CurrentDevice, slot_no)?.SensorType > 0)
                {
                    activeSensorCount++;
                }
                slot_no++;
            }
            return activeSensorCount;
        }

        /// <summary>
        /// Adds one calibration point for a slot, but only when the slot holds a sensor type above
        /// zero that SensorDefinitions knows; otherwise nothing is added and count_done is
        /// unchanged.
        /// </summary>
        void AddResult(int sensor, string label, CalSteps step, UInt16 concentration, CalControl2 ctrl, bool skipped = false)
        {
            var sensorConfig = SensorHelper.GetSlotCurrentSensor(Globals.CurrentDevice, sensor);
            if (sensorConfig?.SensorType > 0)
            {
                var sensorDef = SensorDefinitions.Sensors.FirstOrDefault(f => f.ID == sensorConfig.SensorType);
                if (sensorDef != null)
                {
                    // count_done counts points, not sensors, so a sensor with a zero point and a
                    // span point adds 2 toward count_defined.
                    count_done++;
                    Log.Debug("Sensor count done " + count_done.ToString() + " - 1 added due for " + sensorConfig.SensorNumber.ToString());
                    string fullLabel = sensorDef.Label;
                    // Only gas sensor definitions get the configured gas name appended, for
                    // example a label followed by the gas name in brackets.
                    if (sensorDef is IGasSensorDefinition)
                    {
                        fullLabel += " (" + sensorConfig.GasName + ")";
                    }

                    // The first point for a slot creates its entry, with a 1-based Number, so slot
                    // 0 shows as "1"; later points only append their label, so fresh air then zero
                    // reads as the two resource strings joined by a comma.
                    var result = _results.FirstOrDefault(f => f.Sensor == sensor);
                    if (result == null)
                    {
                        result = new CalResultSensor();
                        result.Sensor = sensor;
                        result.Number = (sensor + 1).ToString();
                        result.Label = fullLabel;
                        result.CalibrationDone = label;
                        _results.Add(
                            result
                            );
                    }
                    else
                    {
                        result.CalibrationDone = result.CalibrationDone + "," + label;
                    }

                    // Bottle is taken with an "as" cast, so it is null when the control's
                    // GasBottle is not a GasBottle; ResponseFactor is indexed by slot, like the
                    // concentrations.
                    result.CalResultPoints.Add(new CalResultPoint()
                    {
                        CalStep = step,
                        Valid = true,
                        Value = concentration,
                        Bottle = ctrl.GasBottle as GasBottle,
                        ResponseFactor = ctrl.ResponseFactor[sensor],
                        Skipped = skipped
                    });
                }
            }
        }

        int count_done, count_defined;
        public List<CalResultSensor> Results
        {
            get
            {
                // The list is built only when _results is null, which Open arranges; later reads
                // return the cached list and its counts.
                if (_results == null)
                {
                    count_done = 0;
                    count_defined = 0;

                    int activeSensorCount = CountActiveSensors();

                    _results = new List<CalResultSensor>();

                    // One point per active sensor is expected, doubled when a span is done; with 3
                    // active sensors and DoSpan1Cal set, count_defined is 6.
                    count_defined = activeSensorCount;

                    if (Globals.CurrentGasTest.DoSpan1Cal)
                    {
                        count_defined += activeSensorCount;
                    }

                    Log.Debug("Processing " + Globals.CurrentGasTest.CalControl2Starts.Count.ToString() + " cal starts");
                    foreach (var ctrl in Globals.CurrentGasTest.CalControl2Starts)
                    {
                        Log.Debug("Fresh air results  for channels " + ctrl.FreshAirChannels.ToString("X2"));
                        Log.Debug("Zero results for channels " + ctrl.ZeroChannels.ToString("X2"));
                        Log.Debug("Span results for channels " + ctrl.SpanChannels.ToString("X2"));

                        // Each channel mask is tested bit by bit for slots 0 to 7; a
                        // FreshAirChannels of 0x05 selects slots 0 and 2.
                        for (int sensor = 0; sensor < 8; sensor++)
                        {
                            if ((ctrl.FreshAirChannels & (1 << sensor)) != 0)
                            {
                                // The fresh air point takes its value from ZeroConcentrations, the
                                // same array the zero point uses.
                                AddResult(sensor, Language.ResX.AppResources.FreshAir, CalSteps.FreshAir, ctrl.ZeroConcentrations[sensor], ctrl, false);
                            }

                            //Add the zero point
                            if ((ctrl.ZeroChannels & (1 << sensor)) != 0)
                            {
                                // A zero point is still added and counted when it was skipped,
                                // either for this slot or manually for the whole test; only its
                                // label and Skipped flag differ.
                                if (Globals.CurrentGasTest.ZeroHasBeenSkipped(sensor) || Globals.CurrentGasTest.ManualSkipZero)
                                {
                                    AddResult(sensor, Language.ResX.AppResources.ZeroSkipped, CalSteps.Zero, ctrl.ZeroConcentrations[sensor], ctrl, true);
                                }
                                else
                                {
                                    AddResult(sensor, Language.ResX.AppResources.ZeroAir, CalSteps.Zero, ctrl.ZeroConcentrations[sensor], ctrl, false);
                                }
                            }

                            //Add the span point
                            if ((ctrl.SpanChannels & (1 << sensor)) != 0)
                            {
                                AddResult(sensor, Language.ResX.AppResources.Span1, CalSteps.Span1, ctrl.SpanConcentrations[sensor], ctrl, false);
                            }
                        }
                    }

                    Log.Debug("Results - done: " + count_done.ToString() + " defined: " + count_defined.ToString());
                    // Next becomes available only once every expected point has been added; extra
                    // points from repeated cal starts can push count_done above count_defined.
                    EnableNext = count_done >= count_defined;

                    foreach (var x in _results)
                    {
                        // Points are sorted by the numeric value of CalStep, so their display
                        // order follows the enum and not the order in which the cal starts
                        // arrived.
                        x.CalResultPoints = x.CalResultPoints.OrderBy(f => (int)f.CalStep).ToList();
                        Log.Debug("Result: Sensor " + x.Sensor.ToString());
                        foreach (var a in x.CalResultPoints)
                        {
                            Log.Debug("Result: Step " + a.CalStep.ToString() + " Value: " + a.Value.ToString());
                        }
                    }

                    CalResultInfo = new CalResultInfo();
                    CalResultInfo.IsFreshAirCalibration = Globals.CurrentGasTest.IsFreshAirOnly;
                    // CalResultInfo holds the same list object as _results, so later changes from
                    // ProcessCalResults show in both.
                    CalResultInfo.Sensors = _results;

                    if (ComplianceData.Globals.IsEnforcer)
                    {
                        // In enforcer mode the pre-cal values are filled in right away from
                        // CalControl2Results, since no NFC read follows before the results page.
                        ProcessCalResults();
                    }
                }

                return _results;
            }
        }

        CalResultInfo CalResultInfo;

        List<CalResultSensor> _results;
        /// <summary>
        /// Messages kept from the NFC read, added to the device's message list only when the read
        /// completes with enough responses.
        /// </summary>
        List<ICommsMessage> _received;
        /// <summary>
        /// _expected_responses grows as each request or follow-up is queued and _count_responses
        /// grows in each handler; NFCClosed treats the read as complete only when the counts meet.
        /// </summary>
        int _count_responses, _expected_responses;
        bool _wrong_device;

        string _device_serial;
        int _device_type;

        bool _finished;

        CalControl2 _cal_ctrl2;
        /// <summary>
        /// Resets all per-read state before queuing the first two requests, so counters and flags
        /// from an earlier tap cannot carry over.
        /// </summary>
        public override List<ICommsMessage> PrepareNFCMessages()
        {
            _received = new List<ICommsMessage>();

            List<ICommsMessage> messages = base.PrepareNFCMessages();
            _count_responses = 0;
            _expected_responses = 0;
            _wrong_device = false;

            //Always ask for device type first. We then know what to ask next.
            DeviceType device_type = new DeviceType();
            // Each handler unsubscribes itself when called, so a response is counted only once per
            // subscription.
            device_type.MessageResponse += Device_type_MessageResponse;
            messages.Add(device_type);
            _expected_responses++;

            SerialNumber serial = new SerialNumber();
            serial.MessageResponse += Device_serial_MessageResponse;
            messages.Add(serial);
            _expected_responses++;

            return messages;
        }

        void Device_type_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= Device_type_MessageResponse;
            _device_type = (m as DeviceType).Device;
            Log.Debug("Got device type response " + (m as DeviceType).Device.ToString());
            _count_responses++;
        }

        void Device_serial_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= Device_serial_MessageResponse;
            // The serial is compared below with the one held in the device's Snapshot0 message;
            // _device_type holds whatever the DeviceType handler stored, and that request is
            // queued ahead of this one.
            _device_serial = (m as SerialNumber).Setting;
            Log.Debug("Got device serial response " + _device_serial);
            _count_responses++;

            //Check the type and serial match the one we're expecting to get
            var snap = DeviceIdentification.GetDeviceMessage<Snapshot0>(Globals.CurrentDevice);
            if (_device_type == Globals.CurrentDevice.DeviceType && (_device_serial.Equals(snap.SerialNumber.Setting)))
            {
                if (ComplianceData.Globals.IsEnforcer)
                {
                    // In enforcer mode no CalControl2 is read: the calibration counts as finished
                    // and the end messages are queued at once.
                    _finished = true;
                    AddCalEndMessages(m);
                }
                else
                {
                    //Ask for the cal control
                    _cal_ctrl2 = new CalControl2();
                    _cal_ctrl2.Sending = false; //Treat this as a response too, so it's picked up in the device messages list when doing a bluetooth communication
                    _cal_ctrl2.MessageResponse += _cal_ctrl2_MessageResponse;
                    m.FollowUpMessages.Add(_cal_ctrl2);
                    // The CalControl2 is queued as a follow-up of the serial response, so it is
                    // requested only after the device has been matched.
                    _expected_responses++;
                }
            }
            else
            {
                // No follow-ups are queued for a mismatched device, and NFCClosed checks this flag
                // before anything else.
                _wrong_device = true;
            }
        }

        void _cal_ctrl2_MessageResponse(ICommsMessage m)
        {
            _cal_ctrl2.MessageResponse -= _cal_ctrl2_MessageResponse;
            Log.Debug("Got cal ctrl2 response, sequence: " + (m as CalControl2).Sequence.ToString("X2"));
            _count_responses++;

            // If the device reports the calibration unfinished, no end messages are queued and the
            // reading is not kept; NFCClosed then shows a not-finished alert.
            _finished = _cal_ctrl2.IsFinished;
            if (_finished)
            {
                //Add it here as it won't be added in the above bit as _finished is not set i.e. this is the ending message
                _received.Add(m);
                // The finished reading is stored on the gas test, where ProcessCalResults later
                // reads it from CalControl2Results.
                Globals.CurrentGasTest.AddCalCtrl2Result(_cal_ctrl2);
                AddCalEndMessages(m);
            }
        }

        /// <summary>
        /// Queues three follow-ups on the given message and adds one expected response for each.
        /// The end message is built from the slot count and the bump and factory flags.
        /// </summary>
        void AddCalEndMessages(ICommsMessage m)
        {
            var end = CalControl2.CalEndMessage(Globals.CurrentDevice.SensorSlots.Count, Globals.CurrentGasTest.IsBump, Globals.CurrentGasTest.IsFactory);
            end.MessageResponse += Cal_end_MessageResponse;
            m.FollowUpMessages.Add(end);
            _expected_responses++;

            var service_info = new ServiceInformation();
            service_info.MessageResponse += ServiceInformation_MessageResponse;
            m.FollowUpMessages.Add(service_info);
            _expected_responses++;

            var expiry_config = new ExpiryConfig();
            expiry_config.MessageResponse += ExpiryConfig_MessageResponse;
            m.FollowUpMessages.Add(expiry_config);
            _expected_responses++;
        }

        void Cal_end_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= Cal_end_MessageResponse;
            // The end message's response is only counted; unlike service information and expiry
            // config, it is not kept in _received.
            _count_responses++;
        }

        void ExpiryConfig_MessageResponse(ICommsMessage m)
        {
            _count_responses++;
            m.MessageResponse -= ExpiryConfig_MessageResponse;
            _received.Add(m);
        }

        void ServiceInformation_MessageResponse(ICommsMessage m)
        {
            _count_responses++;
            m.MessageResponse -= ServiceInformation_MessageResponse;
            _received.Add(m);
        }

        /// <summary>
        /// Updates points that already exist in _results with pre-cal values and temperature from
        /// every CalControl2Results record, checking only slots with a known sensor type. It never
        /// adds points and only logs when a point or a slot entry is missing.
        /// </summary>
        void ProcessCalResults()
        {
            Log.Debug("Processing " + Globals.CurrentGasTest.CalControl2Results.Count.ToString() + " cal ends");
            foreach (var ctrl in Globals.CurrentGasTest.CalControl2Results)
            {
                Log.Debug("Fresh air results  for channels " + ctrl.FreshAirChannels.ToString("X2"));
                Log.Debug("Zero results for channels " + ctrl.ZeroChannels.ToString("X2"));
                Log.Debug("Span results for channels " + ctrl.SpanChannels.ToString("X2"));
                for (int sensor = 0; sensor < Globals.CurrentDevice.SensorSlots.Count; sensor++)
                {
                    SensorConfig sensorConfig = SensorHelper.GetSlotCurrentSensor(Globals.CurrentDevice, sensor);

                    if (sensorConfig?.SensorType > 0)
                    {
                        var sensorDef = SensorDefinitions.Sensors.FirstOrDefault(f => f.ID == sensorConfig.SensorType);
                        if (sensorDef != null)
                        {
                            var result = _results.FirstOrDefault(f => f.Sensor == sensor);

                            if (result != null)
                            {

                                if ((ctrl.FreshAirChannels & (1 << sensor)) != 0)
                                {
                                    var input = result.CalResultPoints.FirstOrDefault(f => f.CalStep == CalSteps.FreshAir);

                                    if (input != null)
                                    {
                                        // The fresh air pre-cal value is read from ZeroCalValues,
                                        // like the zero point's.
                                        input.PreCalValue = ctrl.ZeroCalValues[sensor];
                                        input.Temperature = ctrl.Temperature;

                                        Log.Error("Sensor " + sensor.ToString() + " fresh air pre-cal " + input.PreCalValue.ToString());
                                    }
                                    else
                                    {
                                        Log.Error("No fresh air result for sensor " + sensor.ToString());
                                    }
                                }

                                if ((ctrl.ZeroChannels & (1 << sensor)) != 0)
                                {
                                    var input = result.CalResultPoints.FirstOrDefault(f => f.CalStep == CalSteps.Zero);

                                    if (input != null)
                                    {
                                        // A zero done on the device clears any Skipped flag that
                                        // AddResult set from the local skip settings.
                                        input.Skipped = false;
                                        input.PreCalValue = ctrl.ZeroCalValues[sensor];
                                        input.Temperature = ctrl.Temperature;

                                        Log.Error("Sensor " + sensor.ToString() + " zero pre-cal " + input.PreCalValue.ToString());
                                    }
                                    else
                                    {
                                        Log.Error("No zero result for sensor " + sensor.ToString());
                                    }
                                }
                                else //Must have an input if we didn't do the zero cal
                                {
                                    // When no zero was done for this slot but ZeroResultMap still
                                    // has its bit, the existing zero point is kept and marked
                                    // skipped, with the device's pre-cal value.
                                    if ((ctrl.ZeroResultMap & (1 << sensor)) != 0)
                                    {
                                        var input = result.CalResultPoints.FirstOrDefault(f => f.CalStep == CalSteps.Zero);

                                        if (input != null)
                                        {
                                            input.Skipped = true;
                                            input.PreCalValue = ctrl.ZeroCalValues[sensor];
                                            input.Temperature = ctrl.Temperature;
                                            Log.Error("Sensor " + sensor.ToString() + " zero skipped ");
                                        }
                                        else
                                        {
                                            Log.Error("No zero result for sensor " + sensor.ToString());
                                        }
                                    }
                                }

                                if ((ctrl.SpanChannels & (1 << sensor)) != 0)
                                {
                                    var input = result.CalResultPoints.FirstOrDefault(f => f.CalStep == CalSteps.Span1);

                                    if (input != null)
                                    {
                                        // Only the span point reads SpanCalValues; the other steps
                                        // use ZeroCalValues.
                                        input.PreCalValue = ctrl.SpanCalValues[sensor];
                                        input.Temperature = ctrl.Temperature;

                                        Log.Error("Sensor " + sensor.ToString() + " span pre-cal " + input.PreCalValue.ToString());
                                    }
                                    else
                                    {
                                        Log.Error("No span result for sensor " + sensor.ToString());
                                    }
                                }
                            }
                            else
                            {
                                Log.Error("No result in array for sensor: " + sensor.ToString());
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks run in a fixed order: wrong device, then a complete read, then a reported failure
        /// message, then a general failure. Outside enforcer mode a finished read expects 6
        /// responses: type, serial, CalControl2 and three end messages. In enforcer mode it expects
        /// 5, and an unfinished reading expects 3.
        /// </summary>
        public override void NFCClosed(ICommsMessage failMessage)
        {
            Log.Debug("NFCClosed");
            if (_wrong_device)
            {
                UserAlerts.AlertUserWait(Language.ResX.AppResources.WrongDevice);
            }
            else if (_count_responses >= _expected_responses)
            {
                //Add the resulting comms messages to the device
                Globals.CurrentDevice.Messages.AddRange(_received);

                if (_finished)
                {
                    // In enforcer mode the pump is stopped, all valves closed and every bottle LED
                    // turned off once the calibration is finished.
                    if (Globals.CurrentGasTest.IsEnforcer)
                    {
                        Log.Debug("Closing all ports");
                        USBComms.PingEnforcer.Instance.PumpSpeed(0);
                        USBComms.PingEnforcer.Instance.CloseAllValves(false);
                        USBComms.LEDController.Instance.SetAllBottleLED(USBComms.LEDController.LEDColours.Off);
                    }

                    // A finished bump test stays on this page; only calibrations move on to a
                    // results or failure page.
                    if (!Globals.CurrentGasTest.IsBump)
                    {
                        // The enforcer check comes first, so _cal_ctrl2, which enforcer mode never
                        // creates, is not read there; enforcer runs always go to the results page.
                        if (!ComplianceData.Globals.IsEnforcer && _cal_ctrl2.IsFailed)
                        {
                            _pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.CalAndBump.CalFailed>(), _cal_ctrl2);
                        }
                        else
                        {
                            // Pre-cal values from the readings just stored are merged into the
                            // displayed points before CalResultInfo is handed to ZeroResults.
                            ProcessCalResults();
                            _pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.CalAndBump.ZeroResults>(), CalResultInfo);
                        }
                    }
                }
                else
                {
                    Log.Debug("Cal not finished");

                    if (Globals.CurrentGasTest.IsBump)
                    {
                        UserAlerts.AlertUserWait(Language.ResX.AppResources.BumpTestNotFinished);
                    }
                    else
                    {
                        UserAlerts.AlertUserWait(Language.ResX.AppResources.CalibrationNotFinished);
                    }
                }
            }
            else if (failMessage != null)
            {
                Popups.NFCFailPopup.Show(failMessage);
            }
            else
            {
                UserAlerts.AlertUserWait(Language.ResX.AppResources.DeviceCommunicationFailed);
            }

            // The base handler runs after every branch, including the wrong-device and failure
            // alerts.
            base.NFCClosed(failMessage);
        }
    }
}
