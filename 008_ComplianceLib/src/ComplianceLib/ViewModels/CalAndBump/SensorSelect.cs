/*
 * Lists the fitted sensors of the current device so the user can choose which ones take part in
 * the gas test, then starts the test on the instrument over NFC. Start saves the selection as a
 * slot bit map. On an enforcer it also opens the bottle's valve and lights its LED before the NFC
 * read. The read asks for device type and serial number. When both match the device already made
 * current, a BumpControl message built by the gas test is queued as a follow-up. NFCClosed checks
 * for a wrong device first, then for a full reply count, before moving to the Bumping page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonComms;
using CommonDevice;
using Compliance;
using Compliance.Interfaces;
using Compliance.ViewModels;
using ComplianceDebug;
using ComplianceInterfaces;
using Language.ResX;
using USBComms;
using Xamarin.Forms;

namespace ComplianceLib.ViewModels.CalAndBump
{
    public class SensorSelect : BaseViewWithBackAndNFC
    {
        public Command Start { get; set; }

        public SensorSelect()
        {
            Exit = new Command(() =>
            {
                LoadHomeView();
            });

            Back = new Command(() =>
            {
                _pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.CalAndBump.SelectGasBottle>());
            });

            Start = new Command(() =>
            {
                // The map is computed when Start runs, from the checkbox states at that moment.
                Globals.CurrentGasTest.SensorMap = SensorMap;
                StartGasTest();
            }, () =>
            {
                return IsSensorSelected;
            });
        }

        public void StartGasTest()
        {
            if (Globals.CurrentGasTest.IsEnforcer)
            {
                // Valves and LEDs are numbered from 1 while BottleIndex counts from 0. Bottle
                // index 0 opens valve value 1 and lights LED 1 blue.
                PingEnforcer.Instance.SwitchValve((PingEnforcer.VALVES)(1 + Globals.CurrentGasTest.BottleIndex), true, true);
                LEDController.Instance.SetBottleLED((int)(Globals.CurrentGasTest.BottleIndex + 1), LEDController.LEDColours.Blue, LEDController.LEDStates.Normal);
            }
            NFC.StartNFC();
        }

        public override List<ICommsMessage> PrepareNFCMessages()
        {
            List<ICommsMessage> messages = base.PrepareNFCMessages();

            // Search for device and read all the needed status information

            _count_responses = 0;
            _expected_responses = 0;
            // The counters and the wrong-device flag are reset for each read, so a mismatch on an
            // earlier tap does not block a new one.
            _wrong_device = false;

            DeviceType DeviceType = new DeviceType();
            DeviceType.MessageResponse += Device_type_MessageResponse;
            messages.Add(DeviceType);
            _expected_responses++;

            // The serial handler compares against _device_type, which only the DeviceType reply
            // sets. DeviceType is queued ahead of SerialNumber.
            SerialNumber SerialNumber = new SerialNumber();
            SerialNumber.MessageResponse += Device_serial_MessageResponse;
            messages.Add(SerialNumber);
            _expected_responses++;

            return messages;
        }


        /// <summary>
        /// Packs slot selections into a bit per slot, with slot 0 in bit 0, by shifting right and
        /// setting bit 7 each round over 8 rounds. Selecting slots 0 and 2 gives 0x05. Only slots
        /// 0 to 7 count.
        /// </summary>
        public byte SensorMap
        {
            get
            {
                byte map = 0;
                for (int slot = 0; slot < 8; slot++)
                {
                    map >>= 1;
                    if (_SensorList.Any(f => f.SensorSlot == slot && f.Selected))
                    {
                        map |= 0x80;
                    }
                }
                return map;
            }
        }


        private void Device_serial_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= Device_serial_MessageResponse;
            _device_serial = (m as SerialNumber).Setting;
            Log.Debug("Got device serial response " + _device_serial);
            _count_responses++;
            // The reference serial is read from the Snapshot0 message held for the current device.
            Snapshot0 Snapshot0 = DeviceIdentification.GetDeviceMessage<Snapshot0>(Globals.CurrentDevice);
            // Both type and serial must match. Otherwise no start command is queued and the flag
            // is set, so NFCClosed shows the wrong-device alert even though this reply was
            // counted.
            if (_device_type == Globals.CurrentDevice.DeviceType && _device_serial.Equals(Snapshot0.SerialNumber.Setting))
            {
                Log.Debug("Sending message to start action");
                BumpControl bmp = Globals.CurrentGasTest.BuildBumpControlMessage();
                bmp.MessageResponse += Bmp_MessageResponse;
                // Queued as a follow-up to the serial message. This raises the expected count from
                // 2 to 3, so NFCClosed also waits for the start reply.
                m.FollowUpMessages.Add(bmp);
                _expected_responses++;
            }
            else
            {
                _wrong_device = true;
            }
        }

        private void Bmp_MessageResponse(ICommsMessage m)
        {
            // Each acknowledged start command is appended to the gas test's BumpControlStarts.
            Globals.CurrentGasTest.BumpControlStarts.Add(m as BumpControl);
            m.MessageResponse -= Bmp_MessageResponse;
            Log.Debug("Got bump control response " + (m as BumpControl).Control.ToString("X2"));
            _count_responses++;
        }

        private void Device_type_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= Device_type_MessageResponse;
            _device_type = (m as DeviceType).Device;
            Log.Debug("Got device type response " + (m as DeviceType).Device.ToString());
            _count_responses++;
        }

        int _count_responses;
        int _expected_responses;
        bool _wrong_device;
        string _device_serial;
        int _device_type;

        public override void NFCClosed(ICommsMessage failMessage)
        {
            Log.Debug("NFCClosed");

            // The wrong-device check comes first because, in that case, both expected replies (2
            // of 2) may still have arrived.
            if (_wrong_device)
            {
                Compliance.Popups.UserAlerts.AlertUserWait(AppResources.WrongDevice);
            }
            else if (_count_responses >= _expected_responses)
            {
                _pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.CalAndBump.Bumping>());
            }
            else if (failMessage != null)
            {
                ComplianceLib.Popups.NFCFailPopup.Show(failMessage);
            }
            else
            {
                Compliance.Popups.UserAlerts.AlertUserWait(AppResources.DeviceCommunicationFailed);
            }

            base.NFCClosed(failMessage);
        }


        public override void Open(IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);

            if (Globals.CurrentGasTest.IsBump)
            {
                Title = AppResources.BumpTest;
            }
            else if (Globals.CurrentGasTest.IsFactory)
            {
                Title = AppResources.FactoryCalibration;
            }
            else
            {
                Title = AppResources.Calibration;
            }
            // The list is rebuilt on every open, so both the entries and the preselection follow
            // the current device and bottle.
            _SensorList = null;
            BuildSensorList();
            OnPropertyChanged(string.Empty);
        }

        public string BottleName
        {
            get
            {
                if (Globals.CurrentGasTest.SelectedBottle == null)
                {
                    return "";
                }
                else
                {
                    return Globals.CurrentGasTest.SelectedBottle.Name;
                }
            }
        }
        public string BottleMixLabel
        {
            get
            {
                if (Globals.CurrentGasTest.SelectedBottle == null)
                {
                    return "";
                }
                else
                {
                    return Globals.CurrentGasTest.SelectedBottle.MixLabel;
                }
            }
        }

        bool _IsSensorSelected = false;
        public bool IsSensorSelected
        {
            get { return _IsSensorSelected; }
            set
            {
                if (SetProperty(ref _IsSensorSelected, value))
                {
                    Start.ChangeCanExecute();
                }
            }
        }

        private void BuildSensorList()
        {
            _SensorList = new List<SelectableSensor>();
            int slot = 0;
            // IsSensorSelected starts false and turns true as soon as one sensor is preselected.
            IsSensorSelected = false;
            foreach (ISensorSlot s in Globals.CurrentDevice.SensorSlots)
            {
                SensorConfig SensorConfig = SensorHelper.GetSlotCurrentSensor(Globals.CurrentDevice, slot);
                // The slot counter moves for every slot, fitted or not, so SensorSlot is the real
                // slot index.
                if (SensorConfig?.SensorType > 0)
                {
                    // Slots whose sensor type has no known definition are left out of the list.
                    SensorDefinition SensorDefinition = SensorDefinitions.Sensors.FirstOrDefault(f => f.ID == SensorConfig.SensorType);
                    if (SensorDefinition != null)
                    {
                        string mixtureLabel = SensorDefinition.Label;
                        if (SensorDefinition is IGasSensorDefinition)
                        {
                            mixtureLabel = mixtureLabel + " (" + SensorConfig.GasName + ")";
                        }
                        bool selected = false;
                        // Without a bottle, every listed sensor is preselected. With one, only the
                        // sensors the gas test can calibrate against it are preselected.
                        if (Globals.CurrentGasTest.SelectedBottle == null)
                        {
                            IsSensorSelected = true;
                            selected = true;
                        }
                        else if (Globals.CurrentGasTest.CanCalibrateSensor(SensorConfig, SensorDefinition))
                        {
                            IsSensorSelected = true;
                            selected = true;
                        }
                        SelectableSensor SelectableSensor = new SelectableSensor();
                        SelectableSensor.SensorSlot = slot;
                        // The shown number is 1-based, so slot 0 appears as 1.
                        SelectableSensor.Number = (slot + 1).ToString();
                        SelectableSensor.Label = mixtureLabel;
                        SelectableSensor.Selected = selected;
                        SelectableSensor.SelectionChanged += SelectableSensor_SelectionChanged;
                        _SensorList.Add(SelectableSensor);
                    }
                }
                slot++;
            }
        }

        List<SelectableSensor> _SensorList = null;
        public List<SelectableSensor> SensorList
        {
            get
            {
                // Built lazily if a binding reads the list before Open has built it.
                if (_SensorList == null)
                {
                    BuildSensorList();
                }
                return _SensorList;
            }
            set { _SensorList = value; }
        }

        /// <summary>
        /// Any selected sensor keeps Start enabled, and clearing the last one disables it.
        /// </summary>
        private void SelectableSensor_SelectionChanged(SelectableSensor s)
        {
            foreach (SelectableSensor sensor in _SensorList)
            {
                if (sensor.Selected)
                {
                    IsSensorSelected = true;
                    return;
                }
            }
            IsSensorSelected = false;
        }
    }
}
