/*
 * Represents one sensor's alarm configuration, exchanged with the device as command 86. The
 * 16-byte payload holds the sensor number, sensor type, five 16-bit alarm levels, a 16-bit
 * alarm-type word, a reset-mode byte and a units byte. ProcessResponse decodes that layout, and
 * GetBytes either encodes it for a send or requests one sensor by number. Units and the three
 * reset-mode setters record the first value they replace, and OldValue and NewValue turn those
 * baselines into display text until ClearChanges drops them. DoesMatch compares against a
 * reference configuration, and LoadMessage restores a SensorConfig from XML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using ComplianceDebug;
using ComplianceInterfaces;
using Language.ResX;

namespace CommonComms
{
    public class AlarmSetting : SendableCommsMessage
    {
        /// <summary>
        /// Signature of the SensorReset event, which the Units setter raises with this instance.
        /// </summary>
        public delegate void HandleSensorReset(AlarmSetting c);

        private SensorUnits? _old_Units;
        private SensorUnits _Units;
        /// <summary>
        /// Whole reset-mode byte as it was before the first edit through SetResetMode,
        /// SetAlarmAckMode or SetLowAlarmAckMode; null when no edit is pending.
        /// </summary>
        private byte? _oldAlarmResetMode;
        
        private string _newValue;
        private string _sensor_change;
        private string _sensor_original;

        /// <summary>
        /// NewValue lists the messages in _alarm_changes, and OldValue lists those in
        /// _alarm_original, each under an Alarms heading.
        /// </summary>
        private List<AlarmChangeDetail> _alarm_changes;
        private List<AlarmChangeDetail> _alarm_original;

        public event HandleSensorReset SensorReset;

        public AlarmSetting()
        {
            this.Command = 86;
            this.Length = 16;
            // Starts as a read, so GetBytes sends only the sensor number until Sending is set.
            this.Sending = false;
        }

        public ComplianceMatchResponse DoesMatch(ISettingComplianceMatch reference_setting)
        {
            return DoesMatch(reference_setting, false);
        }

        public ComplianceMatchResponse DoesMatch(ISettingComplianceMatch reference_setting, bool strict_sensor_type)
        {
            // Response 0 means a match and 1 a mismatch; a reference that is not an AlarmSetting
            // returns this initial result.
            var result = new ComplianceMatchResponse { CanResolve = true, Response = 0 };

            if (!(reference_setting is AlarmSetting))
            {
                // We cannot resolve this.
                return result;
            }

            AlarmSetting current_alarm_settings = reference_setting as AlarmSetting;



            // Check Alarm Reset Mode matches
            if (this.AlarmResetMode != current_alarm_settings.AlarmResetMode)
            {
                Log.Debug("AlarmResetMode does not match");
                result.Response = 1;
            }

            // Check we match the alarms exactly.
            for (int i = 0; i < 5; i++)
            {
                // Only the reset-mode byte and the five alarm levels are compared, so units,
                // sensor type and alarm types never affect the result. Both Alarms arrays need at
                // least five entries.
                if (this.Alarms[i] != current_alarm_settings.Alarms[i])
                {
                    Log.Debug("Alarm " + i + " does not match");
                    Log.Debug("Ref: " + current_alarm_settings.Alarms[i] + " this: " + this.Alarms[i]);
                    result.Response = 1;
                }
            }

            return result;

        }




        public void ClearChanges()
        {
            _oldAlarmResetMode = null;
            _sensor_original = null; 
            // Empty lists rather than null, so the display getters simply find no entries.
            _alarm_changes = new List<AlarmChangeDetail>();
            _alarm_original = new List<AlarmChangeDetail>();
            _old_Units = null;
        }

        public void CreateDefault(IDevice device, Object data)
        {
            // data must be a boxed int slot index, because unboxing any other type throws; values
            // above 255 wrap when cast to byte.
            this.SensorNumber = (byte)(int)data;
            this.Alarms = new ushort[5];
         
            // A slot the device defines takes its first optional sensor, that sensor's first units
            // option and the device default for each alarm. An unknown slot gets type 0, ppm and
            // every alarm set to 0xFFFF.
            if (this.SensorNumber < device.SensorSlots.Count)
            {
                var sensorDefinition = device.SensorSlots[(int)this.SensorNumber].OptionalSensors[0];
                this.SensorType = (uint)sensorDefinition.ID;
                this.AlarmTypes = sensorDefinition.AlarmType;
                _Units = sensorDefinition.UnitsOptions[0];
              
                for (int i = 0; i < 5; i++)
                {
                    this.Alarms[i] = device.DefaultAlarm(sensorDefinition, i);
                }
            }
            else
            {
                this.SensorType = 0;
                this.AlarmTypes = 0;
                _Units = SensorUnits.ppm;

                for (int i = 0; i < 5; i++)
                    this.Alarms[i] = 0xFFFF;
            }
        
            // 96 is 0x60. Bit 0x40 set shows low-alarm acknowledge as Off, bit 0x80 clear shows
            // alarm acknowledge as On, and bit 0 clear shows reset as Auto. ClearChanges then
            // makes these defaults the baseline.
            this.AlarmResetMode = 96;
            this.ClearChanges(); 
        }

        // Units
        public SensorUnits Units
        {
            get { return _Units; }
            set
            {
                if ((!_old_Units.HasValue) && (_Units != value))
                {
                    _old_Units = _Units;
                }
                _Units = value;

                // Fires on every assignment, even when the value is unchanged.
                if (this.SensorReset != null)
                    this.SensorReset(this);
            }                
        }      
        public byte SensorNumber {get;set;}
       
        public uint SensorType { get; set; }
        
        public ushort[] Alarms { get; set; }         

        public ushort AlarmTypes {get;set;}

        public byte AlarmResetMode { get; set; }

        [XmlIgnore]
        public List<string> NewValue
        {
            get
            {
                List<string> result = new List<string>();

                if (!string.IsNullOrEmpty(_sensor_change))
                {
                    result.Add(_sensor_change);
                }

                if (_old_Units != null)
                {
                    result.Add(AppResources.SensorUnits + " " + _Units.GetDescription<SensorUnits>());
                }

                if ((_alarm_changes != null) && (_alarm_changes.Count > 0))
                {
                    result.Add(AppResources.Alarms);
                    foreach (var m in _alarm_changes)
                    {
                        result.Add(m.Message);
                    }
                }
                // Each bit is reported only when it differs from the baseline byte, so a bit that
                // was edited and then restored yields no text.
                if (_oldAlarmResetMode != null)
                {
                    //[Language]:Alarm Ack Mode Changed: Text for alarm mode changed
                    if((_oldAlarmResetMode.Value & 0x80) != (AlarmResetMode & 0x80))
                    result.Add(AppResources.AlarmAck + " " + (((AlarmResetMode & 0x80) == 0x80) ? AppResources.Off : AppResources.On));
                    //[Language]:Alarm Ack Mode Changed: Text for alarm mode changed
                    if((_oldAlarmResetMode.Value & 0x40) != (AlarmResetMode & 0x40))
                    result.Add(AppResources.LowAlarmAck + " " + (((AlarmResetMode & 0x40) == 0x40) ? AppResources.Off : AppResources.On));
                    //[Language]:Alarm Reset Mode Changed: Text for latching changed or auto changed to latching
                    if ((_oldAlarmResetMode.Value & 0x01) != (AlarmResetMode & 0x01))
                        result.Add(AppResources.AlarmReset + " " + (((AlarmResetMode & 0x1) == 0x01) ? AppResources.Latch : AppResources.Auto));
                }
                return result;
            }
        }

        public void SetResetMode(byte v)
        {
            // Replaces the low five bits with v and keeps the top three; for example, 0x60 with v
            // = 1 gives 0x61, shown as Latch. A baseline is recorded only if v differs from the
            // current low five bits.
            if ((!_oldAlarmResetMode.HasValue) && (v != (AlarmResetMode & 0x1F)))
            {
                _oldAlarmResetMode = this.AlarmResetMode;
            }
            AlarmResetMode &= 0xE0;
            AlarmResetMode |= v;
        }

        public void SetAlarmAckMode(bool mode)
        {
            // mode true means acknowledge on, stored as bit 0x80 clear, and false sets the bit. A
            // baseline is recorded only when the requested state differs from the current one.
            if ((!_oldAlarmResetMode.HasValue) && (mode != ((AlarmResetMode & 0x80) == 0)))
            {
                _oldAlarmResetMode = this.AlarmResetMode;
            }
            AlarmResetMode &= 0x7F;
            if(mode == false)
            AlarmResetMode |= 0x80;
        }

        public void SetLowAlarmAckMode(bool mode)
        {
            // Same scheme as SetAlarmAckMode, using bit 0x40 for the low alarm.
            if ((!_oldAlarmResetMode.HasValue) && (mode != ((AlarmResetMode & 0x40) == 0)))
            {
                _oldAlarmResetMode = this.AlarmResetMode;
            }
            AlarmResetMode &= 0xBF;
            if (mode == false)
                AlarmResetMode |= 0x40;
        }

        [XmlIgnore]
        public List<string> OldValue
        {
            get
            {
                List<string> result = new List<string>();

                if (!string.IsNullOrEmpty(_sensor_original))
                {
                    result.Add(_sensor_original);
                }

                if (_old_Units != null)
                {
                    result.Add(AppResources.SensorUnits + " " + _old_Units.GetDescription<SensorUnits>());
                }

                if ((_alarm_original != null) && (_alarm_original.Count > 0))
                {
                    result.Add(AppResources.Alarms);
                    foreach (var m in _alarm_original)
                    {
                        result.Add(m.Message);
                    }
                }

                if (_oldAlarmResetMode != null)
                {
                    //[Language]:Alarm Ack Mode Changed: Text for alarm mode changed
                    if ((_oldAlarmResetMode.Value & 0x80) != (AlarmResetMode & 0x80))
                        result.Add(AppResources.AlarmAck + " " + (((_oldAlarmResetMode.Value & 0x80) == 0x80) ? AppResources.Off : AppResources.On));
                    //[Language]:Alarm Ack Mode Changed: Text for alarm mode changed
                    if ((_oldAlarmResetMode.Value & 0x40) != (AlarmResetMode & 0x40))
                        result.Add(AppResources.LowAlarmAck + " " + (((_oldAlarmResetMode.Value & 0x40) == 0x40) ? AppResources.Off : AppResources.On));
                    //[Language]:Alarm Reset Mode Changed: Text for latching changed - or auto changed to latching
                    if ((_oldAlarmResetMode.Value & 0x1) != (AlarmResetMode & 0x01))
                        result.Add(AppResources.AlarmReset + " " + (((_oldAlarmResetMode.Value & 0x1) == 0x01) ? AppResources.Latch : AppResources.Auto));
                }
                return result;
            }
        }

        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            if (this.Sending && !this.SendRaw)
            {            
                // Sensor number is at 0 and the low byte of SensorType at 1. Alarms fill 2 to 11,
                // AlarmTypes fills 12 and 13, reset mode is at 14 and units at 15, with 16-bit
                // values in BitConverter's byte order.
                this.Data = new byte[this.Length];
                int iOffset = 0;

                this.Data[iOffset++] = this.SensorNumber;
                // Only the low byte is sent, matching the single byte ProcessResponse reads back.
                this.Data[iOffset++] = (byte)this.SensorType;

                for (int a = 0; a < 5; a++)
                {
                    Array.Copy(BitConverter.GetBytes(this.Alarms[a]), 0, this.Data, iOffset, 2);
                    iOffset += 2;
                }
                Array.Copy(BitConverter.GetBytes(this.AlarmTypes), 0, this.Data, iOffset, 2);
                iOffset += 2;

                this.Data[iOffset++] = this.AlarmResetMode;
                this.Data[iOffset++] = (byte)this.Units;

                return base.GetBytes(route, no_pin);
            }
            // A read request carries just the sensor number as a one-byte payload.
            if (!this.SendRaw)
            {
                byte[] buffer = new byte[1];
                buffer[0] = this.SensorNumber;

                return this.DoGetBytes(route, buffer, no_pin);
            }
            return base.GetBytes(route, no_pin);
        }

        public void DebugAlarms()
        {
            for (int a = 0; a < 5; a++)
            {
                Log.Debug("Alarm " + a + " value:" + this.Alarms[a]);
            }
            Log.Debug("AlarmTypes: " + this.AlarmTypes.ToString("X4"));
        }


        //pragma mark ResponseMessage
        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {
                int iOffset = 0;
                this.SensorNumber = Data[iOffset++];

                this.SensorType = Data[iOffset++];
                 Log.Debug("SensorSnapshot " + SensorNumber + " type" + SensorType);
                this.Alarms = new ushort[5];
                for (int a = 0; a < 5; a++)
                {
                    Alarms[a] = BitConverter.ToUInt16(Data, iOffset);
                    iOffset += 2;
                }

                this.AlarmTypes = BitConverter.ToUInt16(Data, iOffset);
                iOffset += 2;
                this.AlarmResetMode = Data[iOffset++];
                // Writes the field, so no baseline is recorded and SensorReset is not raised;
                // ClearChanges then drops any pending edits.
                this._Units = (SensorUnits)Data[iOffset];
                this.ClearChanges(); 
                Log.Debug("Tapped Sensor " + SensorNumber + " config: Type:" + SensorType);
                DebugAlarms();

                return true;
            }
            return false;
        }

        public static SensorConfig LoadMessage(string content, IDevice device)
        {
            using (TextReader sr = new StringReader(content))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(SensorConfig));

                SensorConfig setting = (SensorConfig)serializer.Deserialize(sr);

                // Looks up the definition in the slot named by the stored SensorNumber, matching
                // on ID, and gets null if none matches. A SensorNumber outside SensorSlots throws.
                setting.SensorDefinition = device.SensorSlots[setting.SensorNumber].OptionalSensors.FirstOrDefault(f => f.ID == setting.SensorType);

                setting.ResolveGas();

                // Clearing after ResolveGas makes the loaded values the baseline.
                setting.ClearChanges();

                return setting;
            }
        }

    }
}
