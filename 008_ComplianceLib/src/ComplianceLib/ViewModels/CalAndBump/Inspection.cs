/*
 * Drives the final inspection step of a calibration: it gathers the alarm and visual checks and
 * the tester's name, gates Next on them, and then builds the certificate and summary. On an
 * enforcer the checks are copied from the current gas test and the page advances by itself, while
 * a lid report can send the user home. An NFC session reads the device type and serial, and only
 * if both match the current device does it chain the service, expiry, calibration-data and
 * active-calibration messages. NFCClosed compares response and expected counts to decide whether
 * to finish through DoNext or to alert the user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ComplianceInterfaces;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ComplianceLib.ViewModels.CalAndBump
{
    /// <summary>
    /// View model for the inspection page; Open must run before Back, Next or an NFC session, since
    /// they all use the CalResultInfo it stores.
    /// </summary>
    public class Inspection : Compliance.ViewModels.BaseViewWithBackAndNFC
    {
        /// <summary>
        /// Cleared by Close and by the lid handler, so a pending auto-advance timer or a later lid
        /// report does nothing after the page has gone.
        /// </summary>
        private bool _isOpen;
        private bool _ShowVibrationCheck;
        public Command Next { get; set; }
        private CalResultInfo _results;
        private bool _EnableNext;
        private bool _VisibleAlarmCheck;
        private bool _AudioAlarmCheck;
        private bool _VibrationAlarmCheck;
        private bool _VisualInspection;
        private string _Name;
        /// <summary>
        /// ServiceInformation and ExpiryConfig replies; they are added to the current device's
        /// messages only when the NFC session ends with every expected response.
        /// </summary>
        private List<ComplianceInterfaces.ICommsMessage> _received;
        /// <summary>
        /// Incremented by each response handler and compared with _expected_responses in NFCClosed.
        /// </summary>
        private int _count_responses;
        /// <summary>
        /// Starts at 2 for the type and serial reads and grows as follow-ups are chained. Example:
        /// two sensors with no cached data, not factory: 2 + 2 (service, expiry) + 2 reads + 1
        /// active = 7, then each read reply queues a write, giving 9.
        /// </summary>
        private int _expected_responses;
        /// <summary>
        /// Set when the serial reply does not match the current device; NFCClosed checks it before
        /// the counts, because then the counts can still be equal.
        /// </summary>
        private bool _wrong_device;
        private string _device_serial;
        private int _device_type;

        public Inspection() : base()
        {
            Title = Language.ResX.AppResources.Inspection;
            Exit = new Command(() =>
            {
                LoadHomeView(true);
            });

            // Returns to the span results page if the span step was done, otherwise to the zero
            // results page, passing the same results object back.
            Back = new Command(() =>
            {
                if(_results.CalSpanDone)
                    _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<ComplianceLib.Views.CalAndBump.SpanResults>(), _results);
                else
                    _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<ComplianceLib.Views.CalAndBump.ZeroResults>(), _results);
            });
            
            // The CanExecute delegate reads EnableNext, whose setter calls ChangeCanExecute so
            // bound buttons refresh.
            Next = new Command(() =>
            {
                DoNext();
            }, () => EnableNext);
        }

        public override void Open(Compliance.Interfaces.IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);
            _isOpen = true;
            // The page data must be a CalResultInfo; any other type leaves _results null, and
            // Back, the NFC handlers and DoNext all dereference it.
            _results = page_data as CalResultInfo;

            if (ComplianceData.Globals.IsEnforcer)
            {
                // Subscribed only in enforcer mode; Close unsubscribes under the same condition so
                // the handler is not left attached.
                USBComms.PingEnforcer.Instance.EnforcerSensorUpdate += Instance_EnforcerSensorUpdate;

                ShowVibrationCheck = false;
                AudioAlarmCheck = CommonDevice.Globals.CurrentGasTest.AudioAlarmCheck;
                VibrationAlarmCheck = CommonDevice.Globals.CurrentGasTest.VibratorAlarmCheck;
                VisibleAlarmCheck = CommonDevice.Globals.CurrentGasTest.VisibleAlarmCheck;
                VisualInspection = true;
                // A missing or differently typed config gives a null Name, which CheckEnableNext
                // treats as not filled in.
                Name = (ComplianceData.Globals.Config as Compliance.Data.EnforcerConfig)?.EnforcerSerialNumber;
                // Set explicitly after the properties above, so it ends true even when a copied
                // check was false and CheckEnableNext had computed false.
                EnableNext = true;
                
                // One-shot timer of 500 ms: the callback returns false so it does not repeat, and
                // it fires Next only if the page has not been closed in the meantime.
                Device.StartTimer(new TimeSpan(0, 0, 0, 0, 500), new Func<bool>(() =>
                {
                    if (_isOpen)
                        Next.Execute(null);

                    return false;
                }));
            }
            else
            {
                // Outside enforcer mode every check starts cleared and the name empty, so Next
                // stays disabled until the user completes all of them.
                ShowVibrationCheck = true;
                VisibleAlarmCheck = false;
                AudioAlarmCheck = false;
                VibrationAlarmCheck = false;
                VisualInspection = false;
                Name = "";
                EnableNext = false;
            }

            // An empty property name raises a change notification for every property, so bindings
            // pick up all the values set above at once.
            OnPropertyChanged(string.Empty);
        }

        public bool ShowVibrationCheck
        {
            get => _ShowVibrationCheck;

            set => SetProperty(ref _ShowVibrationCheck, value);
        }

        /// <summary>
        /// Clearing _isOpen first stops the pending timer and any queued lid event from navigating
        /// after the page has closed.
        /// </summary>
        public override void Close()
        {
            _isOpen = false;
            if (ComplianceData.Globals.IsEnforcer)
                USBComms.PingEnforcer.Instance.EnforcerSensorUpdate -= Instance_EnforcerSensorUpdate;
            base.Close();
        }

        /// <summary>
        /// Runs on the update's thread; when the status reports Lid as false while the page is
        /// open, navigation home is marshalled to the main thread.
        /// </summary>
        private void Instance_EnforcerSensorUpdate(USBComms.EnforcerSensorStatus s)
        {
            if(!s.State.Lid && _isOpen)
            {
                // Cleared before dispatching so that repeated status updates queue only one
                // navigation home.
                _isOpen = false;
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    LoadHomeView(true);
                });
            }
        }

        /// <summary>
        /// ChangeCanExecute is called only when SetProperty reports an actual change.
        /// </summary>
        public bool EnableNext { get => _EnableNext; set { if (SetProperty(ref _EnableNext, value)) Next.ChangeCanExecute(); } }
        

        /// <summary>
        /// Next is allowed only when all four checks are true and Name is neither null nor empty.
        /// </summary>
        private void CheckEnableNext()
        {
            EnableNext = VisibleAlarmCheck && AudioAlarmCheck && VibrationAlarmCheck && VisualInspection && !string.IsNullOrEmpty(Name);
        }

        /// <summary>
        /// Each check setter passes CheckEnableNext to SetProperty so the Next gating is recomputed
        /// from the current values.
        /// </summary>
        public bool VisibleAlarmCheck { get => _VisibleAlarmCheck; set => SetProperty(ref _VisibleAlarmCheck, value, "VisibleAlarmCheck", CheckEnableNext); }
        
        public bool AudioAlarmCheck { get => _AudioAlarmCheck; set => SetProperty(ref _AudioAlarmCheck, value, "AudioAlarmCheck", CheckEnableNext); }
        
        public bool VibrationAlarmCheck { get => _VibrationAlarmCheck; set => SetProperty(ref _VibrationAlarmCheck, value, "VibrationAlarmCheck", CheckEnableNext); }
        
        public bool VisualInspection { get => _VisualInspection; set => SetProperty(ref _VisualInspection, value, "VisualInspection", CheckEnableNext); }
        
        public string Name { get => _Name; set => SetProperty(ref _Name, value, "Name", CheckEnableNext); }

        /// <summary>
        /// Rebuilds the per-session state, then appends the device-type read followed by the serial
        /// read after whatever the base class queues.
        /// </summary>
        public override List<ComplianceInterfaces.ICommsMessage> PrepareNFCMessages()
        {
            _received = new List<ComplianceInterfaces.ICommsMessage>();
            // Base messages come first; the two identification reads are appended after them.
            List<ComplianceInterfaces.ICommsMessage> messages = base.PrepareNFCMessages();
            _count_responses = 0;
            _expected_responses = 0;
            _wrong_device = false;

            // Queued ahead of the serial read because the serial handler compares against the type
            // this reply stores.
            CommonComms.DeviceType dt = new CommonComms.DeviceType();
            dt.MessageResponse += Device_type_MessageResponse;
            messages.Add(dt);
            _expected_responses++;

            CommonComms.SerialNumber ds = new CommonComms.SerialNumber();
            ds.MessageResponse += Device_serial_MessageResponse;
            messages.Add(ds);
            _expected_responses++;

            return messages;
        }

        private void Device_type_MessageResponse(ComplianceInterfaces.ICommsMessage m)
        {
            m.MessageResponse -= Device_type_MessageResponse;
            // Stored for the comparison in the serial handler; no check is made here.
            _device_type = ((m as CommonComms.DeviceType)).Device;
            ComplianceDebug.Log.Debug("Got device type response " + (m as CommonComms.DeviceType).Device.ToString());
            _count_responses++;
        }

        /// <summary>
        /// Verifies the tag is the device under calibration and, only then, chains the writes as
        /// follow-ups of this serial message.
        /// </summary>
        private void Device_serial_MessageResponse(ComplianceInterfaces.ICommsMessage m)
        {
            m.MessageResponse -= Device_serial_MessageResponse;
            _device_serial = (m as CommonComms.SerialNumber).Setting;
            ComplianceDebug.Log.Debug("Got device serial response " + _device_serial);
            _count_responses++;
            // Reference serial comes from the Snapshot0 message held for the current device.
            CommonComms.Snapshot0 ms0 = CommonDevice.DeviceIdentification.GetDeviceMessage<CommonComms.Snapshot0>(CommonDevice.Globals.CurrentDevice);

            // Both the device type and the serial must match; otherwise no follow-ups are added
            // and _wrong_device makes NFCClosed show the wrong-device alert.
            if (_device_type == CommonDevice.Globals.CurrentDevice.DeviceType && _device_serial.Equals(ms0.SerialNumber.Setting))
            {
                CommonComms.ServiceInformation si = new CommonComms.ServiceInformation();
                si.MessageResponse += ServiceInformation_MessageResponse;
                m.FollowUpMessages.Add(si);
                _expected_responses++;

                CommonComms.ExpiryConfig eco = new CommonComms.ExpiryConfig();
                eco.MessageResponse += ExpiryConfig_MessageResponse;
                m.FollowUpMessages.Add(eco);
                _expected_responses++;

                // Each sensor adds one message (read or write), plus a second user-type write when
                // a cached entry is used in factory mode.
                foreach (CalResultSensor result in _results.Sensors)
                {
                    // Looks for calibration data already held in the current gas test for this
                    // sensor number.
                    CommonComms.CalibrationData calibrationData = CommonDevice.Globals.CurrentGasTest.CalibrationData.FirstOrDefault(f => f.SensorNumber == result.Sensor);

                    // With nothing cached, a read is queued first; its reply handler fills in the
                    // results and queues the write.
                    if (calibrationData == null)
                    {
                        calibrationData = new CommonComms.CalibrationData();
                        calibrationData.MessageResponse += CalibrationData_MessageResponse;
                        calibrationData.SensorNumber = (byte)result.Sensor;
                        // Type 0 is read in factory mode and type 1 otherwise.
                        calibrationData.CalibrationType = (byte)(CommonDevice.Globals.CurrentGasTest.IsFactory ? 0 : 1);
                        calibrationData.Sending = false;
                        ComplianceDebug.Log.Debug("Requesting cal data for sensor " + result.Sensor.ToString());
                        m.FollowUpMessages.Add(calibrationData);
                        _expected_responses++;
                    }
                    else
                    {
                        ComplianceDebug.Log.Debug("Retrieved cal data for sensor " + calibrationData.SensorNumber.ToString());
                        // The cached entry is filled in and switched to sending, so it is written
                        // directly without a read.
                        ModifyCalibrationData(calibrationData, result);
                        m.FollowUpMessages.Add(calibrationData);
                        _expected_responses++;

                        // In factory mode the data already written as the factory type is also
                        // written a second time as type 1.
                        if (CommonDevice.Globals.CurrentGasTest.IsFactory)
                        {
                            // The copy is taken after ModifyCalibrationData, so it carries the
                            // updated points; only its type and handler differ.
                            CommonComms.CalibrationData userCalibrationData = ComplianceInterfaces.CloningService.Clone(calibrationData);
                            userCalibrationData.CalibrationType = 1;
                            userCalibrationData.Sending = true;
                            userCalibrationData.MessageResponse += UserCalibration_MessageResponse;
                            m.FollowUpMessages.Add(userCalibrationData);
                            _expected_responses++;
                        }
                    }
                }

                // Queued after every sensor's message and marked as a user calibration to send.
                CommonComms.ActiveCalibration msg = new CommonComms.ActiveCalibration();
                msg.UserCal = true;
                msg.Sending = true;
                msg.MessageResponse += ActiveCalibration_MessageResponse;
                m.FollowUpMessages.Add(msg);
                _expected_responses++;
            }
            else
            {
                // The counters are left as they are; NFCClosed checks this flag first.
                _wrong_device = true;
            }
        }

        /// <summary>
        /// Reply to the active-calibration write; emptying its follow-up list means nothing further
        /// is chained from it.
        /// </summary>
        private void ActiveCalibration_MessageResponse(ComplianceInterfaces.ICommsMessage m)
        {
            _count_responses++;
            m.MessageResponse -= ActiveCalibration_MessageResponse;
            ComplianceDebug.Log.Debug("Got active cal data response after sending");
            m.FollowUpMessages.Clear();
        }

        /// <summary>
        /// Reply to the factory-mode user-type copy; as with the other write replies, it only
        /// counts and empties the follow-ups.
        /// </summary>
        private void UserCalibration_MessageResponse(ComplianceInterfaces.ICommsMessage m)
        {
            _count_responses++;
            m.MessageResponse -= UserCalibration_MessageResponse;
            ComplianceDebug.Log.Debug("Got user cal data response after sending for sensor " + (m as CommonComms.CalibrationData).SensorNumber.ToString());
            m.FollowUpMessages.Clear();

        }

        /// <summary>
        /// Kept in _received rather than stored on the device immediately, so a session that fails
        /// part-way does not record it.
        /// </summary>
        private void ExpiryConfig_MessageResponse(ComplianceInterfaces.ICommsMessage m)
        {
            _count_responses++;
            m.MessageResponse -= ExpiryConfig_MessageResponse;
            _received.Add(m);
        }

        private void ServiceInformation_MessageResponse(ComplianceInterfaces.ICommsMessage m)
        {
            _count_responses++;
            m.MessageResponse -= ServiceInformation_MessageResponse;
            _received.Add(m);
        }

        /// <summary>
        /// Writes each result point into the slot for its step and turns the message into a send; a
        /// null result leaves the message untouched and not sending.
        /// </summary>
        private void ModifyCalibrationData(CommonComms.CalibrationData calibrationData, CalResultSensor result)
        {
            if(result != null)
            {
                foreach (CalResultPoint point in result.CalResultPoints)
                {
                    switch (point.CalStep)
                    {
                        case CommonDevice.CalSteps.FreshAir:
                        case CommonDevice.CalSteps.Zero:

                            // Index 0 holds the zero or fresh-air point, 1 the Span1 point and 2
                            // the Span2 point; a skipped zero still overwrites index 0 with its
                            // recorded values.
                            calibrationData.ADC[0] = point.ADC;
                            calibrationData.Value[0] = point.Value;
                            calibrationData.Temperature[0] = (ushort)point.Temperature;
                            ComplianceDebug.Log.Debug("setting cal data for sensor " + calibrationData.SensorNumber.ToString() +
                                                                              " zero " + point.ADC.ToString()  +
                                                                              " value " + point.Value.ToString() +
                                                                              " temp " + point.Temperature.ToString());
                            
                            break;
                        case CommonDevice.CalSteps.Span1:

                            // The timestamp is refreshed only when a Span1 point is present.
                            calibrationData.TimeStamp = DateTime.Now.ToTimeStamp();
                            calibrationData.ADC[1] = point.ADC;
                            calibrationData.Value[1] = point.Value;
                            calibrationData.Temperature[1] = (ushort)point.Temperature;
                            calibrationData.ResponseFactor = point.ResponseFactor;
                            // Keeps the upper six bits of NumberCalPoints and sets the low two
                            // bits to 2; for example 0x05 becomes 0x04 + 2 = 0x06.
                            calibrationData.NumberCalPoints = (byte)(2 + (calibrationData.NumberCalPoints & 0xfc));

                            ComplianceDebug.Log.Debug("setting cal data for sensor " + calibrationData.SensorNumber.ToString() +
                                                                              " span1 " + point.ADC.ToString()  +
                                                                              " value " + point.Value.ToString() +
                                                                              " rf " + calibrationData.ResponseFactor.ToString() +
                                                                              " temp " + point.Temperature.ToString());
                            break;

                        case CommonDevice.CalSteps.Span2:

                            calibrationData.ADC[2] = point.ADC;
                            calibrationData.Value[2] = point.Value;
                            calibrationData.Temperature[2] = (ushort)point.Temperature;
                            calibrationData.ResponseFactor = point.ResponseFactor;
                            // Same mask with 3 in the low bits; when Span2 follows Span1, its
                            // response factor and count overwrite the Span1 values.
                            calibrationData.NumberCalPoints = (byte)(3 + (calibrationData.NumberCalPoints & 0xfc));

                            ComplianceDebug.Log.Debug("setting cal data for sensor " + calibrationData.SensorNumber.ToString() +
                                                                              " span2 " + point.ADC.ToString()  +
                                                                              " value " + point.Value.ToString() +
                                                                              " rf " + calibrationData.ResponseFactor.ToString() +
                                                                              " temp " + point.Temperature.ToString());
                            break;
                    }
                }

                ComplianceDebug.Log.Debug("Sending cal data for sensor " + calibrationData.SensorNumber.ToString());
                // Switching to sending and attaching the write-reply handler lets the same object
                // be queued again as a write.
                calibrationData.Sending = true;
                calibrationData.MessageResponse += CalibrationData_MessageResponse1;
            }
        }

        /// <summary>
        /// Reply to a calibration-data read; the object that was read is updated and queued as its
        /// own follow-up, so the write goes out next.
        /// </summary>
        private void CalibrationData_MessageResponse(ComplianceInterfaces.ICommsMessage m)
        {
            _count_responses++;
            m.MessageResponse -= CalibrationData_MessageResponse;

            CommonComms.CalibrationData calibrationData = m as CommonComms.CalibrationData;
            // Matched by sensor number; if the results have no such sensor, no write is queued and
            // the expected count is left unchanged.
            CalResultSensor result = _results.Sensors.FirstOrDefault(f => f.Sensor == calibrationData.SensorNumber);
            ComplianceDebug.Log.Debug("Read cal data for sensor " + calibrationData.SensorNumber.ToString());
            if (result != null)
            {
                ModifyCalibrationData(calibrationData, result);
                m.FollowUpMessages.Add(calibrationData);
                _expected_responses++;
            }
        }

        /// <summary>
        /// Reply to a calibration-data write; it only counts and stops further chaining.
        /// </summary>
        private void CalibrationData_MessageResponse1(ComplianceInterfaces.ICommsMessage m)
        {
            _count_responses++;
            m.MessageResponse -= CalibrationData_MessageResponse1;
            ComplianceDebug.Log.Debug("Got cal data response after sending for sensor " + (m as CommonComms.CalibrationData).SensorNumber.ToString());
            m.FollowUpMessages.Clear();
        }

        /// <summary>
        /// Reached from the Next button, the enforcer timer, or a fully answered NFC session; it
        /// copies the checks into the results before building the certificate.
        /// </summary>
        private void DoNext()
        {
            _results.CarriedOutBy = Name;
            _results.AudioAlarmCheck = AudioAlarmCheck;
            _results.ShowVibrationCheck = ShowVibrationCheck;
            _results.VibrationAlarmCheck = VibrationAlarmCheck;
            _results.VisibleAlarmCheck = VisibleAlarmCheck;
            _results.VisualInspection = VisualInspection;

            ComplianceLib.Reporter.CalCertificateCreator certificateCreator = new Reporter.CalCertificateCreator(_results);
            // The returned file path is stored in the certificate info that is attached to the
            // results below.
            string path = certificateCreator.CreateCertificate(false);

            ComplianceInterfaces.CalCertificatesInfo info = new ComplianceInterfaces.CalCertificatesInfo();
            info.FilePath = path;

            string msg = Language.ResX.AppResources.Successful;
            StringBuilder sensors = new StringBuilder();
            // Builds one segment per sensor that has a zero, fresh-air or Span1 point; for example
            // sensors A with zero and span and B with span only give " A:" + ZeroAir + "," + Span1
            // + "; B:" + Span1, using the resource strings.
            foreach (CalResultSensor rs in _results.Sensors)
            {
                CalResultPoint rpspan = rs.CalResultPoints.FirstOrDefault(f => f.CalStep == CommonDevice.CalSteps.Span1);
                // A zero or fresh-air point is accepted, so a skipped zero still appears in the
                // summary message.
                CalResultPoint rpzero = rs.CalResultPoints.FirstOrDefault(f => f.CalStep == CommonDevice.CalSteps.Zero || f.CalStep == CommonDevice.CalSteps.FreshAir);
                // Sensors with neither point contribute nothing, not even their label.
                if (rpzero != null || rpspan != null)
                {
                    // Segments are separated by a semicolon, and each one, the first included,
                    // starts with a space after the Successful text.
                    if (sensors.Length > 0)
                        sensors.Append(";");
                    sensors.Append(" ");
                    sensors.Append(rs.Label);
                    sensors.Append(":");
                }

                if (rpzero != null)
                {
                    if (rpzero.Skipped)
                        sensors.Append(Language.ResX.AppResources.ZeroSkipped);
                    else if (rpzero.CalStep == CommonDevice.CalSteps.Zero)
                        sensors.Append(Language.ResX.AppResources.ZeroAir);
                    else
                        sensors.Append(Language.ResX.AppResources.FreshAir);

                    if (rpspan != null)
                        sensors.Append(",");
                }

                if (rpspan != null)
                    sensors.Append(Language.ResX.AppResources.Span1);
            }
            msg += sensors.ToString();

            //log result
            Compliance.Data.EventLog.AddEvent(CommonDevice.Globals.CurrentDevice, DateTime.Now.ToTimeStamp(), CommonDevice.Globals.CurrentGasTest.IsFactory?Language.ResX.AppResources.FactoryCalibration: Language.ResX.AppResources.Calibration, msg, 0, true);

            // Attached just before moving on, so the summary page receives the results together
            // with the certificate path.
            _results.Certificate = info;
            _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<ComplianceLib.Views.CalAndBump.CalSummary>(), _results);
        }

        /// <summary>
        /// Order matters: the wrong-device check wins, then full success, then a specific failed
        /// message, then a generic communication alert; the base handler runs in every case.
        /// </summary>
        public override void NFCClosed(ComplianceInterfaces.ICommsMessage failMessage)
        {
            ComplianceDebug.Log.Debug("NFCClosed");
            if (_wrong_device)
            {
                Compliance.Popups.UserAlerts.AlertUserWait(Language.ResX.AppResources.WrongDevice);
            }
            else if (_count_responses >= _expected_responses)
            {
                // Service and expiry replies are stored on the current device only here, once
                // every expected response has been counted.
                CommonDevice.Globals.CurrentDevice.Messages.AddRange(_received);
                DoNext();
            }
            else if (failMessage != null)
            {
                ComplianceLib.Popups.NFCFailPopup.Show(failMessage);
            }
            else
            {
                Compliance.Popups.UserAlerts.AlertUserWait(Language.ResX.AppResources.DeviceCommunicationFailed);
            }

            // Called after any of the outcomes above, including after DoNext has loaded the
            // summary page.
            base.NFCClosed(failMessage);
        }
    }
}
