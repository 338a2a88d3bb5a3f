/*
 * Edits a device's FileFunction settings (file name, description, compliance flag and eight
 * per-sensor match flags) and builds a display label for each of up to eight sensor slots. The
 * constructor loads the FileFunction message and builds the labels only when the device is not a
 * real device. Open then copies the message's values straight into backing fields, so no setter
 * writes them back, and raises one notification for all properties. Each editable setter writes a
 * changed value into FileFunction and calls HasSettingChanged only when it differs from the
 * message. Labels are set through reflection by slot number and are rebuilt for one slot when its
 * sensor raises SensorReset.
 */
using System.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Compliance.Interfaces;
using Compliance.ViewModels;
using ComplianceInterfaces;
using ComplianceData;
using CommonComms;

namespace CommonDevice.ViewModels
{
    public class FileFunctionModel : BaseViewModel
    {
        private IDevice _device;
        private string _Sensor1Label;
        private string _Sensor2Label;
        private string _Sensor3Label;
        private string _Sensor4Label;
        private string _Sensor5Label;
        private string _Sensor6Label;
        private string _Sensor7Label;
        private string _Sensor8Label;
        private string _FileName;
        private string _Description;
        private bool _UseForCompliance;
        private bool _MatchSensor1;
        private bool _MatchSensor2;
        private bool _MatchSensor3;
        private bool _MatchSensor4;
        private bool _MatchSensor5;
        private bool _MatchSensor6;
        private bool _MatchSensor7;
        private bool _MatchSensor8;



        /// <summary>
        /// For a real device FileFunction is left unassigned here, and Open reads it without a
        /// check, so it must be set through the public property before Open in that case.
        /// </summary>
        public FileFunctionModel(IDevice device, object container)
        {
            _device = device;
            if (!_device.isRealDevice)
            {
                FileFunction = DeviceIdentification.GetDeviceMessage<FileFunction>(_device);
                BuildSensorLabels();
            }
        }

        /// <summary>
        /// The setters below write into whichever FileFunction instance this property holds when
        /// they run.
        /// </summary>
        public FileFunction FileFunction { get; set; }

        public override void Open(IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);
            // Assigning backing fields instead of properties skips the setters'
            // compare-and-write-back step and the per-property notifications; the single
            // OnPropertyChanged("") below covers them all.
            _FileName = FileFunction.FileName;
            _Description = FileFunction.Description;
            _UseForCompliance = FileFunction.UseForCompliance;
            _MatchSensor1 = FileFunction.Sensor1Match;
            _MatchSensor2 = FileFunction.Sensor2Match;
            _MatchSensor3 = FileFunction.Sensor3Match;
            _MatchSensor4 = FileFunction.Sensor4Match;
            _MatchSensor5 = FileFunction.Sensor5Match;
            _MatchSensor6 = FileFunction.Sensor6Match;
            _MatchSensor7 = FileFunction.Sensor7Match;
            _MatchSensor8 = FileFunction.Sensor8Match;
            OnPropertyChanged("");
        }

        /// <summary>
        /// Numbers slots from 1 in SensorSlots order and fetches each slot's current sensor by
        /// zero-based index (i-1). A label is the number, a space, the definition's Label, and for
        /// gas sensors the gas name in parentheses: slot 2 holding a gas sensor with label L and
        /// gas G gives "2 L (G)". A type above 0 with no matching definition leaves just "2 ", and
        /// type 0 or below appends the localized unset text.
        /// </summary>
        private void BuildSensorLabels()
        {
            int i = 1;
            foreach (ISensorSlot slot in _device.SensorSlots)
            {
                string label = i.ToString() + " ";
                SensorConfig sensor = SensorHelper.GetSlotCurrentSensor(_device, i-1);
                // Lets a later reset of this sensor rebuild just its label; every call of this
                // method adds another handler to the same sensor.
                sensor.SensorReset += SensorConfig_SensorReset;
                if (sensor.SensorType > 0)
                {
                    SensorDefinition definition = SensorDefinitions.Sensors.FirstOrDefault(f => f.ID == (long)sensor.SensorType);
                    if (definition != null)
                    {
                        label += definition.Label;
                        if (definition is IGasSensorDefinition)
                        {
                            label += " (" + sensor.GasName + ")";
                        }
                    }
                }
                else
                {
                    label += Language.ResX.AppResources.unset;
                }

                // The target is found by name, so only slots 1 to 8 have a property; a ninth slot
                // gets null and is skipped, although its sensor is still subscribed. Setting
                // through the property raises its change notification.
                System.Reflection.PropertyInfo prop = typeof(FileFunctionModel).GetProperty("Sensor" + i.ToString() + "Label");
                if (prop != null)
                {
                    prop.SetValue(this, label);
                }
                ++i;
            }
            // Continues from the first unused slot number up to 8 and gives those labels the
            // literal text "unset"; with 3 slots, Sensor4Label through Sensor8Label are set.
            for (; i < 9; ++i)
            {
                System.Reflection.PropertyInfo prop = typeof(FileFunctionModel).GetProperty("Sensor" + i.ToString() + "Label");
                if (prop != null)
                {
                    prop.SetValue(this, "unset");
                }
            }
        }

        /// <summary>
        /// Rebuilds one label with the same rules as BuildSensorLabels. SensorNumber is zero-based,
        /// so sensor 0 gives i = 1 and updates Sensor1Label.
        /// </summary>
        private void SensorConfig_SensorReset(SensorConfig sensor)
        {
            int i = sensor.SensorNumber + 1;
            string label = i.ToString() + " ";
            if (sensor.SensorType > 0)
            {
                SensorDefinition definition = SensorDefinitions.Sensors.FirstOrDefault(f => f.ID == (long)sensor.SensorType);
                if (definition != null)
                {
                    label += definition.Label;
                    if (definition is IGasSensorDefinition)
                    {
                        label += " (" + sensor.GasName + ")";
                    }
                }
            }
            else
            {
                label += Language.ResX.AppResources.unset;
            }

            System.Reflection.PropertyInfo prop = typeof(FileFunctionModel).GetProperty("Sensor" + i.ToString() + "Label");
            if (prop != null)
            {
                prop.SetValue(this, label);
            }
        }

        /// <summary>
        /// The eight label properties must stay public with these exact names, because
        /// BuildSensorLabels and SensorConfig_SensorReset find them by name through reflection.
        /// </summary>
        public string Sensor1Label
        {
            get { return _Sensor1Label; }
            set { SetProperty(ref _Sensor1Label, value); }
        }
        public string Sensor2Label
        {
            get { return _Sensor2Label; }
            set { SetProperty(ref _Sensor2Label, value); }
        }
        public string Sensor3Label
        {
            get { return _Sensor3Label; }
            set { SetProperty(ref _Sensor3Label, value); }
        }
        public string Sensor4Label
        {
            get { return _Sensor4Label; }
            set { SetProperty(ref _Sensor4Label, value); }
        }
        public string Sensor5Label
        {
            get { return _Sensor5Label; }
            set { SetProperty(ref _Sensor5Label, value); }
        }
        public string Sensor6Label
        {
            get { return _Sensor6Label; }
            set { SetProperty(ref _Sensor6Label, value); }
        }
        public string Sensor7Label
        {
            get { return _Sensor7Label; }
            set { SetProperty(ref _Sensor7Label, value); }
        }
        public string Sensor8Label
        {
            get { return _Sensor8Label; }
            set { SetProperty(ref _Sensor8Label, value); }
        }

        public string FileName
        {
            get { return _FileName; }
            set
            {
                // SetProperty stores and notifies; FileFunction is only touched when the new value
                // differs from it, so typing back the message's current value does not flag a
                // change.
                if (SetProperty(ref _FileName, value))
                {
                    if (_FileName != FileFunction.FileName)
                    {
                        FileFunction.FileName = _FileName;
                        FileFunction.HasSettingChanged(_device);
                    }
                }
            }
        }
        public string Description
        {
            get { return _Description; }
            set
            {
                if (SetProperty(ref _Description, value))
                {
                    if (_Description != FileFunction.Description)
                    {
                        FileFunction.Description = _Description;
                        FileFunction.HasSettingChanged(_device);
                    }
                }
            }
        }
        public bool UseForCompliance
        {
            get { return _UseForCompliance; }
            set
            {
                // The eight SensorNVisible getters depend on _UseForCompliance and have no
                // setters, so their notifications are raised here whenever the flag changes.
                if (SetProperty(ref _UseForCompliance, value))
                {
                    if (_UseForCompliance != FileFunction.UseForCompliance)
                    {
                        FileFunction.UseForCompliance = _UseForCompliance;
                        FileFunction.HasSettingChanged(_device);
                    }
                    OnPropertyChanged("Sensor1Visible");
                    OnPropertyChanged("Sensor2Visible");
                    OnPropertyChanged("Sensor3Visible");
                    OnPropertyChanged("Sensor4Visible");
                    OnPropertyChanged("Sensor5Visible");
                    OnPropertyChanged("Sensor6Visible");
                    OnPropertyChanged("Sensor7Visible");
                    OnPropertyChanged("Sensor8Visible");
                }
            }
        }
        public bool MatchSensor1
        {
            get { return _MatchSensor1; }
            set
            {
                // Each MatchSensorN setter follows the FileName pattern, writing to the matching
                // SensorNMatch field of FileFunction.
                if (SetProperty(ref _MatchSensor1, value))
                {
                    if (_MatchSensor1 != FileFunction.Sensor1Match)
                    {
                        FileFunction.Sensor1Match = _MatchSensor1;
                        FileFunction.HasSettingChanged(_device);
                    }
                }
            }
        }
        public bool MatchSensor2
        {
            get { return _MatchSensor2; }
            set
            {
                if (SetProperty(ref _MatchSensor2, value))
                {
                    if (_MatchSensor2 != FileFunction.Sensor2Match)
                    {
                        FileFunction.Sensor2Match = _MatchSensor2;
                        FileFunction.HasSettingChanged(_device);
                    }
                }
            }
        }
        public bool MatchSensor3
        {
            get { return _MatchSensor3; }
            set
            {
                if (SetProperty(ref _MatchSensor3, value))
                {
                    if (_MatchSensor3 != FileFunction.Sensor3Match)
                    {
                        FileFunction.Sensor3Match = _MatchSensor3;
                        FileFunction.HasSettingChanged(_device);
                    }
                }
            }
        }
        public bool MatchSensor4
        {
            get { return _MatchSensor4; }
            set
            {
                if (SetProperty(ref _MatchSensor4, value))
                {
                    if (_MatchSensor4 != FileFunction.Sensor4Match)
                    {
                        FileFunction.Sensor4Match = _MatchSensor4;
                        FileFunction.HasSettingChanged(_device);
                    }
                }
            }
        }
        public bool MatchSensor5
        {
            get { return _MatchSensor5; }
            set
            {
                if (SetProperty(ref _MatchSensor5, value))
                {
                    if (_MatchSensor5 != FileFunction.Sensor5Match)
                    {
                        FileFunction.Sensor5Match = _MatchSensor5;
                        FileFunction.HasSettingChanged(_device);
                    }
                }
            }
        }
        public bool MatchSensor6
        {
            get { return _MatchSensor6; }
            set
            {
                if (SetProperty(ref _MatchSensor6, value))
                {
                    if (_MatchSensor6 != FileFunction.Sensor6Match)
                    {
                        FileFunction.Sensor6Match = _MatchSensor6;
                        FileFunction.HasSettingChanged(_device);
                    }
                }
            }
        }
        public bool MatchSensor7
        {
            get { return _MatchSensor7; }
            set
            {
                if (SetProperty(ref _MatchSensor7, value))
                {
                    if (_MatchSensor7 != FileFunction.Sensor7Match)
                    {
                        FileFunction.Sensor7Match = _MatchSensor7;
                        FileFunction.HasSettingChanged(_device);
                    }
                }
            }
        }
        public bool MatchSensor8
        {
            get { return _MatchSensor8; }
            set
            {
                if (SetProperty(ref _MatchSensor8, value))
                {
                    if (_MatchSensor8 != FileFunction.Sensor8Match)
                    {
                        FileFunction.Sensor8Match = _MatchSensor8;
                        FileFunction.HasSettingChanged(_device);
                    }
                }
            }
        }

        /// <summary>
        /// SensorN is visible only when compliance is on and the device has at least N slots (Count
        /// &gt; N-1); with 3 slots and compliance on, sensors 1 to 3 show and 4 to 8 stay hidden.
        /// </summary>
        public bool Sensor1Visible
        {
            get { return _UseForCompliance && (_device.SensorSlots.Count > 0); }
        }
        public bool Sensor2Visible
        {
            get { return _UseForCompliance && (_device.SensorSlots.Count > 1); }
        }
        public bool Sensor3Visible
        {
            get { return _UseForCompliance && (_device.SensorSlots.Count > 2); }
        }
        public bool Sensor4Visible
        {
            get { return _UseForCompliance && (_device.SensorSlots.Count > 3); }
        }
        public bool Sensor5Visible
        {
            get { return _UseForCompliance && (_device.SensorSlots.Count > 4); }
        }
        public bool Sensor6Visible
        {
            get { return _UseForCompliance && (_device.SensorSlots.Count > 5); }
        }
        public bool Sensor7Visible
        {
            get { return _UseForCompliance && (_device.SensorSlots.Count > 6); }
        }
        public bool Sensor8Visible
        {
            get { return _UseForCompliance && (_device.SensorSlots.Count > 7); }
        }
    }
}
