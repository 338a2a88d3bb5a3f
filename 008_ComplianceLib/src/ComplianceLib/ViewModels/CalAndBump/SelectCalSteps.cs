/*
 * Lets the user pick which calibration steps to run. It then either sends them to bottle selection
 * for span steps or reads the instrument over NFC. Confirm writes the choices into
 * Globals.CurrentGasTest and picks the first step in the order zero, fresh air, span 1, span 2.
 * The NFC read starts with one Snapshot0 request. Its reply queues BumpConfig, sensor snapshot and
 * calibration data requests as follow-ups, and each one adds one to the expected reply count.
 * NFCClosed compares the replies received against that count before handing the matched device to
 * the SensorSelect page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Compliance.Interfaces;
using Compliance.ViewModels;
using ComplianceDebug;
using ComplianceInterfaces;
using Language.ResX;
using CommonComms;
using Xamarin.Forms;
using Compliance;
using CommonDevice;

namespace ComplianceLib.ViewModels.CalAndBump
{
    public class SelectCalSteps : BaseViewWithBackAndNFC
    {

		/// <summary>
		/// Enabled only while at least one step is selected. Each selection setter calls
		/// ChangeCanExecute, so the button state follows the checkboxes.
		/// </summary>
		public Command Confirm { get; set; }

        public SelectCalSteps()
        {
            // The title is chosen once, at construction, from the gas test that is current at that
            // moment.
            if (Globals.CurrentGasTest.IsFactory)
            {
                Title = AppResources.FactoryCalibration;
            }
            else
            {
                Title = AppResources.Calibration;
            }

            Exit = new Command(() =>
            {
                LoadHomeView();
            });

            Back = new Command(() =>
            {
                _pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.CalAndBump.GasTest>());
            });

            Confirm = new Command(() =>
            {
                Globals.CurrentGasTest.DoZeroCal = IsZeroSelected;
                Globals.CurrentGasTest.DoFreshAirCal = IsFreshAirSelected;
                Globals.CurrentGasTest.DoSpan1Cal = IsSpan1Selected;
                Globals.CurrentGasTest.DoSpan2Cal = IsSpan2Selected;
                // The done flags are cleared so a new run starts with no step counted as complete,
                // whatever an earlier run left set.
                Globals.CurrentGasTest.DoneZeroCal = false;
                Globals.CurrentGasTest.DoneFreshAirCal = false;
                Globals.CurrentGasTest.DoneSpan1Cal = false;
                Globals.CurrentGasTest.DoneSpan2Cal = false;

                // The first step follows a fixed order. Zero and fresh air cannot both be set,
                // because their setters clear each other, so fresh air plus span 2 starts at
                // FreshAir. Confirm is enabled only when something is selected, so reaching the
                // final else means span 2 alone.
                if (IsZeroSelected)
                {
                    Globals.CurrentGasTest.CalStep = CalSteps.Zero;
                }
                else if (IsFreshAirSelected)
                { 
                    Globals.CurrentGasTest.CalStep = CalSteps.FreshAir;
                }
                else if (IsSpan1Selected)
                {
                    Globals.CurrentGasTest.CalStep = CalSteps.Span1;
                }
                else
                {
                    Globals.CurrentGasTest.CalStep = CalSteps.Span2;
                }
                // Any span step needs a gas bottle first. Span1 wins when both are picked, so the
                // bottle page prompts for span 1. Zero or fresh air alone go straight to reading
                // the device.
                if (IsSpan1Selected || IsSpan2Selected)
                {
                    if (IsSpan1Selected)
                    {
                        Globals.CurrentGasTest.BottleSelectStep = CalSteps.Span1;
                    }
                    else
                    {
                        Globals.CurrentGasTest.BottleSelectStep = CalSteps.Span2;
                    }
                    _pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.CalAndBump.SelectGasBottle>());
                }
                else
                {
                    NFC.StartNFC();
                }
            }, () =>
            {
                return IsCalSelected;
            });
        }


        public override List<ICommsMessage> PrepareNFCMessages()
        {
            // Fresh collections are made for each read, so replies from an earlier tap are neither
            // counted nor passed on to the device.
            _received = new List<ICommsMessage>();
            Globals.CurrentGasTest.CalibrationData.Clear();
            List<ICommsMessage> messages = base.PrepareNFCMessages();

            // Search for device and read all the needed status information

            _count_responses = 0;
            // Only Snapshot0 is expected up front. The rest of the count grows inside its response
            // handler, once the device type is known.
            _expected_responses = 0;
            Snapshot0 = new CommonComms.Snapshot0();
            Snapshot0.MessageResponse += Snapshot0_MessageResponse;
            messages.Add(Snapshot0);
            _expected_responses++;

            return messages;
        }

        /// <summary>
        /// Kept as a field because the response handler reads the device type, serial and firmware
        /// version from it.
        /// </summary>
        Snapshot0 Snapshot0;
        List<ICommsMessage> _received;
        private void Snapshot0_MessageResponse(ICommsMessage m)
        {
            ComplianceDebug.Log.Debug("Got snapshot0 in ViewModel");
            _received.Add(m);
            _count_responses++;

            SensorSnapshots = new List<SensorSnapshot>();

            // Matches the reported device type against the known device models. With no match,
            // _device is null and no follow-ups are queued, so the count stays 1 of 1 and
            // NFCClosed reports an unsupported device type.
            _device = DeviceFactory.Factory.Instance.Devices.FirstOrDefault(f => f.DeviceType == Snapshot0.DeviceType.Device);

            if (_device != null)
            {
                _device.SerialNumber = Snapshot0.SerialNumber.Setting;
                _device.VersionNumber = Snapshot0.VersionNumbers.FirmwareVersion;

                Log.Debug("Got " + _device.Name + " serial " + _device.SerialNumber + " version " + _device.VersionNumber.ToString());

                BumpConfig BumpConfig = new BumpConfig();
                BumpConfig.MessageResponse += BumpConfig_MessageResponse;
                Snapshot0.FollowUpMessages.Add(BumpConfig);
                _expected_responses++;

                // One sensor snapshot is sent per pair of slots. With 5 slots, sensor takes 0, 2
                // and 4 and SensorPair becomes 0, 1 and 2, giving three requests.
                for (int sensor = 0; sensor < _device.SensorSlots.Count; sensor += 2)
                {
                    SensorSnapshot SensorSnapshot = new SensorSnapshot();
                    SensorSnapshot.SensorPair = (byte)(sensor / 2);
                    SensorSnapshots.Add(SensorSnapshot);
                    SensorSnapshot.MessageResponse += SensorSnapshot_MessageResponse;
                    Snapshot0.FollowUpMessages.Add(SensorSnapshot);
                    _expected_responses++;
                }

                // One calibration data request is sent per slot, with type 0 for factory
                // calibration and 1 otherwise. For a 4-slot device the total is 1 Snapshot0 + 1
                // BumpConfig + 2 snapshots + 4 calibration = 8 expected replies.
                for (int sensor = 0; sensor < _device.SensorSlots.Count; sensor ++)
                {
                    CalibrationData CalibrationData = new CalibrationData();
                    CalibrationData.Sending = false;
                    CalibrationData.SensorNumber = (byte)sensor;
                    CalibrationData.CalibrationType = (byte)(Globals.CurrentGasTest.IsFactory ? 0 : 1);
                    CalibrationData.MessageResponse += CalibrationData_MessageResponse;
                    Snapshot0.FollowUpMessages.Add(CalibrationData);
                    _expected_responses++;
                }
            }
        }

        /// <summary>
        /// Calibration replies are added to the gas test's CalibrationData, which
        /// PrepareNFCMessages cleared. They are not added to _received, so they never end up in the
        /// device's Messages.
        /// </summary>
        private void CalibrationData_MessageResponse(ICommsMessage m)
        {
            Log.Debug("Got calibration data for  " + (m as CalibrationData).SensorNumber.ToString());
            m.MessageResponse -= CalibrationData_MessageResponse;
            Globals.CurrentGasTest.CalibrationData.Add(m as CalibrationData);
            _count_responses++;
        }

        private void BumpConfig_MessageResponse(ICommsMessage m)
        {
            _count_responses++;
            _received.Add(m);
            m.MessageResponse -= BumpConfig_MessageResponse;
        }


        List<SensorSnapshot> SensorSnapshots;
        private void SensorSnapshot_MessageResponse(ICommsMessage m)
        {
            // Sensor definitions are resolved against the matched device before the snapshot is
            // kept with the other replies.
            if (m is SensorSnapshot)
            {
                (m as SensorSnapshot).ResolveSensorDefinitions(_device);
                _received.Add(m);
                _count_responses++;
                Log.Debug("Got sensorsnapshot " + (m as SensorSnapshot).SensorPair.ToString() + " in ViewModel");
            }
        }

        int _count_responses;
        int _expected_responses;

        public override async void NFCClosed(ICommsMessage failMessage)
        {
            Log.Debug("NFCClosed");

            // A full set of replies takes priority over any fail message. A partial set shows the
            // fail popup when one is given, otherwise a generic alert.
            if (_count_responses >= _expected_responses)
            {
                if (_device == null)
                {
                    Compliance.Popups.UserAlerts.AlertUserWait(AppResources.UnsupportedDeviceType);
                }
                else
                {
                    // The collected messages become the device's record before it is made current.
                    // Its change tracking is cleared only after SetCurrentDevice has finished.
                    _device.Messages = _received;
                    _device.isRealDevice = true;
                    await Globals.SetCurrentDevice(_device);
                    _device.ClearChanges();
                    _pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.CalAndBump.SensorSelect>(), _device);
                }
            }
            else if (failMessage != null)
            {
                ComplianceLib.Popups.NFCFailPopup.Show(failMessage);
            }
            else
            {
                Compliance.Popups.UserAlerts.AlertUserWait("Communication with device failed to complete");
            }

            // The base handling runs on every path, after the success navigation has been awaited.
            base.NFCClosed(failMessage);
        }

        IDevice _device = null;

        /// <summary>
        /// Recomputed on each read from the four flags. The view is told to reread it whenever any
        /// flag changes.
        /// </summary>
        public bool IsCalSelected
        {
            get
            {
                CheckSelectionsValid();
                return IsZeroSelected || IsFreshAirSelected || IsSpan1Selected || IsSpan2Selected;
            }
        }

        bool _IsZeroSelected = false;
        bool _IsFreshAirSelected = false;
        bool _IsSpan1Selected = false;
        bool _IsSpan2Selected = false;

        void CheckSelectionsValid()
        {
        }

        public bool IsZeroSelected
        {
            get { return _IsZeroSelected; }
            set
            {
                // Only an actual change triggers the follow-on work. Turning zero on turns fresh
                // air off, and that nested setter then sees fresh air off, so it leaves zero alone
                // and does not loop back.
                if (SetProperty(ref _IsZeroSelected, value))
                {
                    if (IsZeroSelected)
                    {
                        IsFreshAirSelected = false;
                    }
                    OnPropertyChanged(nameof(IsCalSelected));
                    Confirm.ChangeCanExecute();
                }
            }
        }

        public bool IsFreshAirSelected
        {
            get { return _IsFreshAirSelected; }
            set
            {
                // Mirrors IsZeroSelected, which keeps fresh air and zero mutually exclusive.
                if (SetProperty (ref _IsFreshAirSelected, value))
                {
                    if (IsFreshAirSelected)
                    {
                        IsZeroSelected = false;
                    }
                    OnPropertyChanged(nameof(IsCalSelected));
                    Confirm.ChangeCanExecute();
                }
            }
        }

        public bool IsSpan1Selected
        {
            get { return _IsSpan1Selected; }
            set
            {
                // Span steps can be combined with each other and with either zero or fresh air.
                if (SetProperty(ref _IsSpan1Selected, value))
                {
                    OnPropertyChanged(nameof(IsCalSelected));
                    Confirm.ChangeCanExecute();
                }
            }
        }

        public bool IsSpan2Selected
        {
            get { return _IsSpan2Selected; }
            set
            {
                if (SetProperty(ref _IsSpan2Selected, value))
                {
                    OnPropertyChanged(nameof(IsCalSelected));
                    Confirm.ChangeCanExecute();
                }
            }
        }

    }
}
