/*
 * Holds one sensor slot's configuration as a 64-byte comms message with command 0x03, and tracks
 * edits against a baseline so they can be shown for compliance. ProcessResponse parses the device
 * reply and LoadMessage restores from XML; both end in ClearChanges, which makes the current
 * values the baseline. Tracking setters, the Set*Mode methods and AddAlarmChange record the first
 * prior value in the _old_* fields and the alarm lists. HasSettingChanged drops records that
 * returned to their baseline and registers or unregisters this object with the device, while
 * OldValue and NewValue render what remains as text. DoesMatch compares against a reference
 * configuration and CopySetting copies from one.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using ComplianceInterfaces;
using Language.ResX;
using System.Linq;
using System.Xml.Serialization;
using System.IO;
using System.Diagnostics;
using ComplianceDebug;

namespace CommonComms
{
    public class SensorConfig : SendableCommsMessage, ISettingChanged, ISaveableSetting, ISettingComplianceMatch
    {
        public SensorConfig()
        {
            // The payload is 64 bytes, and Length must equal the bytes GetBytes writes and
            // ProcessResponse reads, which add up to 64. Sending starts false, so GetBytes builds
            // the one-byte request until a caller sets it.
            Command = 0x03;
            Length = 64;
            Sending = false;
        }

        public ComplianceMatchResponse DoesMatch(ISettingComplianceMatch reference_setting)
        {
            // Non-strict overload: sensors match when their compliance types agree, even if their
            // definition IDs differ.
            return DoesMatch(reference_setting, false);
        }
        public ComplianceMatchResponse DoesMatch(ISettingComplianceMatch reference_setting, bool strict_sensor_type)
        {
            // Response 0 with CanResolve true means identical. A reference that is not a
            // SensorConfig returns this result unchanged, so it counts as a match.
            ComplianceMatchResponse cmr = new ComplianceMatchResponse()
            {
                CanResolve = true,
                Response = 0
            };

            if (!(reference_setting is SensorConfig))
                return cmr;
            SensorConfig evr = reference_setting as SensorConfig;
            // Hard mismatches return -1 with CanResolve false at once. Strict mode compares
            // definition IDs; otherwise compliance types are compared, so two different sensors of
            // the same compliance type still pass.
            if (strict_sensor_type)
            {
                if (evr.SensorDefinition.ID != SensorDefinition.ID)
                {
                    Log.Debug("Sensor type does not match");
                    cmr.Response = -1;
                    cmr.CanResolve = false;
                    return cmr;
                }
            }
            else
            {
                if (evr.SensorDefinition.ComplianceType != SensorDefinition.ComplianceType)
                {
                    Log.Debug("Sensor type does not match");
                    cmr.Response = -1;
                    cmr.CanResolve = false;
                    return cmr;

                }
            }
            // Gas and factor are compared only when this side has a gas table; the reference's gas
            // table is not checked. Both are hard mismatches because CopySetting does not copy
            // them.
            if (hasGasTable)
            {
                if (evr.GasID != GasID)
                {
                    Log.Debug("GasID does not match");
                    cmr.Response = -1;
                    cmr.CanResolve = false;
                    return cmr;
                }
                if (evr.ResponseFactor != ResponseFactor)
                {
                    Log.Debug("ResponseFactor does not match");
                    cmr.Response = -1;
                    cmr.CanResolve = false;
                    return cmr;
                }
            }



            // Reset-mode and alarm differences set Response 1 but leave CanResolve true, since
            // CopySetting copies exactly these. The whole byte is compared, ack bits included. The
            // loop does not stop at the first mismatch, so all five alarms are logged.
            if (AlarmResetMode != evr.AlarmResetMode)
            {
                Log.Debug("AlarmResetMode does not match");
                cmr.Response = 1;
            }
            for (int i = 0; i < 5; i++)
            {
                if (Alarms[i] != evr.Alarms[i])
                {
                    Log.Debug("Alarm " + i.ToString() + " does not match");
                    Log.Debug("Ref: " + evr.Alarms[i].ToString() + " this: " + Alarms[i].ToString());
                    cmr.Response = 1;
                }
            }
            return cmr;
        }
        public void CopySetting(ISettingComplianceMatch reference_setting)
        {
            if (!(reference_setting is SensorConfig))
                return;

            // Clearing first makes this object's current values the baseline, so afterwards
            // OldValue shows this configuration and NewValue the copied one.
            ClearChanges();
            SensorConfig evr = reference_setting as SensorConfig;

            // SetResetMode keeps the top three bits, so the ack bits 0x80 and 0x40 are copied
            // separately. A clear ack bit means acknowledge is on.
            SetResetMode((byte)(evr.AlarmResetMode & 0x1f));
            SetAlarmAckMode((evr.AlarmResetMode & 0x80) == 0);
            SetLowAlarmAckMode((evr.AlarmResetMode & 0x40) == 0);

            // Each alarm goes through AddAlarmChange so that its message from before the copy is
            // stored as the original before the value is overwritten.
            for (int i = 0; i < 5; i++)
            {
                AddAlarmChange(i, "Alarm " + i.ToString(), evr.Alarms[i]);
            }
        }
        private ISensorDefinition _SensorDefinition;
        [XmlIgnore]
        public ISensorDefinition SensorDefinition { get
            {
                return _SensorDefinition;
            }
            set
            {
                // Reassigning the same instance is ignored; the definition itself is never
                // change-tracked.
                if (value == _SensorDefinition)
                    return;

                _SensorDefinition = value;
            }
        }

        [XmlIgnore]
        public bool hasGasTable { get{
                // SensorType 0 marks an empty slot (CreateDefault uses it when the index is past
                // the device's slots). Such a slot has no gas table even though a definition is
                // still assigned.
                if (SensorType == 0)
                    return false;
                if (SensorDefinition == null)
                    return false;
                return SensorDefinition is IGasSensorDefinition;

            }
        }
        /// <summary>
        /// Null means the gas ID has not changed since the last ClearChanges. The first differing
        /// assignment stores the prior ID and later ones leave it alone, so it keeps the baseline
        /// across repeated edits.
        /// </summary>
        private int? _old_GasID = null;
        private int _GasID;
        public int GasID { get {
            return _GasID;
            } set {
                if (_old_GasID == null)
                {
                    if (_GasID != value)
                        _old_GasID = _GasID;
                }
                _GasID = value;
            }
        }

        private IGasDefinition _OldGas;
        private IGasDefinition _Gas;
        [XmlIgnore]
        public IGasDefinition Gas
        {
            get { return _Gas; }
            set {
                // The old gas is captured only before the first tracked gas change. This check
                // must run before GasID is assigned below, because that assignment sets _old_GasID
                // and would block the capture.
                if (_old_GasID == null )
                {
                    if (value != null)
                    {
                        if (value.ID != _GasID)
                            _OldGas = _Gas;
                    }
                }
                _Gas = value;
                // Assigning a gas also sets ID, name and factor through their tracking setters.
                // The factor is stored in hundredths: a gas factor of 1.25 becomes 125 and is
                // shown as CF 1.25.
                if (value!= null)
                {
                    GasID = _Gas.ID;
                    GasName = _Gas.Label;
                    ResponseFactor = (uint)(_Gas.ResponseFactor * 100);
                }
            }
        }
        private uint? _old_ResponseFactor = null;
        private uint _ResponseFactor;
        public UInt32 ResponseFactor
        {
            get { return _ResponseFactor; }
            set
            {
                if (_old_ResponseFactor == null)
                    if (_ResponseFactor!= value)
                        _old_ResponseFactor = _ResponseFactor;
                _ResponseFactor = value;
            }
        }

        private string _old_GasName = null;
        private string _GasName;
        public string GasName
        {
            get { return _GasName; }
            set
            {
                if (!string.IsNullOrEmpty(_old_GasName))
                    if (_GasName != value)
                        _old_GasName = _GasName;
                _GasName = value;
            }
        }
        private SensorUnits? _old_Units = null;
        private SensorUnits _Units;
        public SensorUnits Units
        {
            get { return _Units; }
            set
            {
                // SensorReset is raised on every assignment, even when the value is unchanged.
                if (_old_Units == null)
                    if (_Units != value)
                        _old_Units = _Units;
                _Units = value;
                SensorReset?.Invoke(this);
            }
        }

        /// <summary>
        /// XmlIgnore members are not restored by LoadMessage and keep their defaults until code
        /// sets them.
        /// </summary>
        [XmlIgnore]
        public UInt32 LastCalTime { get; set; }
        [XmlIgnore]
        public UInt32 LastBumpTime { get; set; }

        public Byte SensorNumber { get; set; }
        public UInt32 SensorType { get; set; }

        [XmlIgnore]
        public UInt32 InstallTime { get; set; }

        private string _old_SerialNumber = null;
        private string _SerialNumber;
        [XmlIgnore]
        public string SerialNumber
        {
            get { return _SerialNumber; }
            set
            {
                // Here an empty string means no change, matching the string.Empty that
                // ClearChanges stores. The first differing value records the prior serial.
                if (string.IsNullOrEmpty(_old_SerialNumber))
                    if (_SerialNumber != value)
                        _old_SerialNumber = _SerialNumber;
                _SerialNumber = value;
            }
        }

        /// <summary>
        /// Five raw alarm thresholds; 0xffff marks an unset alarm. Comparison, copying, serialising
        /// and parsing all assume exactly five entries.
        /// </summary>
        public UInt16[] Alarms
        {
            get; set;
        }
        public UInt16 AlarmTypes
        {
            get;set;
        }

        /// <summary>
        /// Bit field. 0x80 set shows alarm acknowledge as Off, and 0x40 set shows low alarm
        /// acknowledge as Off. The low five bits hold the reset mode, where bit 0x01 shows Latch
        /// when set and Auto when clear.
        /// </summary>
        public Byte AlarmResetMode
        {
            get;set;
        }

        [XmlIgnore]
        public double Maximum
        {
            // This and the other pass-through properties need SensorDefinition set; with null they
            // throw NullReferenceException.
            get { return SensorDefinition.Maximum; }
        }

        [XmlIgnore]
        public double Minimum
        {
            get { return SensorDefinition.Minimum; }
        }
        [XmlIgnore]
        public double AlarmMinimum
        {
            get
            {
                string temp;
                // Converts raw count 1 with the definition alone: the unit text is discarded and
                // this class's mg scaling is not applied.
                return SensorDefinition.ValueToDouble(1, out temp);

            }
        }

        [XmlIgnore]
        public int DisplayDecimals { get
            {
                return SensorDefinition.DisplayDecimals;
            }
        }
        [XmlIgnore]
        public int ConversionDecimals
        {
            get
            {
                return SensorDefinition.ConversionDecimals;
            }
        }
        [XmlIgnore]
        public double MolecularWeight
        {
            get
            {
                // A gas sensor uses the molecular weight of its resolved gas. With no resolved gas
                // or no gas table, the definition's weight is used.
                if (hasGasTable)
                {
                    if (_Gas != null)
                    {
                        return _Gas.MolecularWeight;
                    }
                }
                return SensorDefinition.MolecularWeight;
            }
        }

        /// <summary>
        /// For mg/m³ the definition's value is scaled by MolecularWeight/24.45, the molar volume at
        /// 25 C. For example, with weight 48.9 a value of 10 becomes 20.
        /// </summary>
        public double ValueToDouble(ushort value, out string units)
        {
            double Value = SensorDefinition.ValueToDouble(value, out units);

            if (Units == SensorUnits.mg)
            {
                Value = Value * (MolecularWeight / 24.45);
                units = Units.GetDescription<SensorUnits>();
            }
            return Value;
        }
        public ushort DoubleToValue(double d)
        {
            // Inverse of ValueToDouble. For mg the value is divided by MolecularWeight/24.45
            // first, so with weight 48.9 an input of 20 becomes 10.
            if (Units == SensorUnits.mg)
            {
                d = d / (MolecularWeight / 24.45);
            }

            return SensorDefinition.DoubleToValue(d);
        }
        public string ValueToString(ushort v)
        {
            string units = Units.GetDescription<SensorUnits>();
            // Error codes are rendered by the definition and returned without units. Otherwise
            // ValueToDouble overwrites units, so the suffix is the definition's unit text unless
            // mg is selected.
            if (SensorDefinition.IsError(v))
            {
                return SensorDefinition.ErrorValue(v);
            }

            return FormatValue(ValueToDouble(v, out units)) + " " + units;
        }
        public string ValueToString(ushort v, out string units)
        {
            // Returns the number alone; units comes back from ValueToDouble, which replaces the
            // description assigned first.
            units = Units.GetDescription<SensorUnits>();
            return FormatValue(ValueToDouble(v, out units));
        }

        [XmlIgnore]
        public string Label
        {
            get
            {
                // Without a definition the label is the 1-based slot number, so index 0 gives 1.
                if (SensorDefinition == null)
                    return (SensorNumber + 1).ToString();
                string now = SensorDefinition.Label;
                if (SensorDefinition is IGasSensorDefinition)
                    now += "(" + GasName + ")";
                return now;
            }
        }
        [XmlIgnore]
        public string SettingUID
        {
            // Depends only on the slot index, so the UID and ElementName stay the same across
            // sensor swaps.
            get { return "SensorConfig-" + SensorNumber.ToString(); }
        }

        public string FormatValue(double d)
        {
            return SensorDefinition.FormatValue(d);
        }
        [XmlIgnore]
        public List<string> NewValue
        {
            get
            {
                List<string> l = new List<string>();
                // Lists the current value of each tracked change, running the same sequence of
                // checks as OldValue. An entry appears only when its old value is recorded.
                if (!string.IsNullOrEmpty(_sensor_change))
                    l.Add(_sensor_change);

                if (!string.IsNullOrEmpty(_old_SerialNumber))
                    l.Add(string.Format(AppResources.SensorNSerialnumber, (SensorNumber + 1)) + " " + _SerialNumber);
                if (_old_ResponseFactor != null)
                    l.Add("CF " + ((double)_ResponseFactor / 100.0).ToString("F2"));
                if (_old_Units != null)
                    l.Add(AppResources.SensorUnits + " " + _Units.GetDescription<SensorUnits>());
                if (_alarm_changes != null)
                {
                    if (_alarm_changes.Count > 0)
                    {
                        l.Add(AppResources.Alarms);
                        foreach (AlarmChangeDetail ac in _alarm_changes)
                        {
                            l.Add(ac.Message);
                        }
                    }
                }
                // Each of the three bits is listed only when it differs from the recorded mode.
                // Changes to reset-mode bits 0x02 to 0x10 produce no line.
                if (_oldAlarmResetMode != null)
                {
                    {
                        if ((_oldAlarmResetMode & (uint)0x80) != (AlarmResetMode &(uint) 0x80))
                            l.Add(AppResources.AlarmAck + " " + ((AlarmResetMode & (uint)0x80) == 0x80 ? AppResources.Off : AppResources.On));
                    }
                    {
                        if ((_oldAlarmResetMode & (uint)0x40) != (AlarmResetMode & (uint)0x40))
                            l.Add(AppResources.LowAlarmAck + " " + ((AlarmResetMode & (uint)0x40) == 0x40 ? AppResources.Off : AppResources.On));
                    }
                    {
                        if ((_oldAlarmResetMode & (uint)0x01) != (AlarmResetMode & (uint)0x01))
                            l.Add(AppResources.AlarmReset + " " + ((AlarmResetMode & (uint)0x01) == 0x01 ? AppResources.Latch : AppResources.Auto));
                    }

                }
                if (_old_GasID != null)
                {
                    if (_Gas != null)
                    {
                        l.Add(AppResources.MeasureGas + " " + _Gas.Label);

                    }
                }

                return l;
            }
        }


        public void SetResetMode(Byte v)
        {
            // Saves the whole byte before the first change, then keeps bits 0xe0 and ORs in v. v
            // is not masked, so bits above 0x1f would alter the ack bits; CopySetting masks before
            // calling. Example: 0x61 with v 0 becomes 0x60.
            if (_oldAlarmResetMode == null)
                if (v != ((uint)AlarmResetMode & (uint)0x1f))
                    _oldAlarmResetMode = AlarmResetMode;
            AlarmResetMode = (byte)((uint)AlarmResetMode & 0xe0);
            AlarmResetMode = (byte)((uint)AlarmResetMode | (uint)v);
     
        }
        public void SetAlarmAckMode(bool mode)
        {
            // mode true means acknowledge on and clears 0x80; false sets it. The old byte is saved
            // only when the state changes and nothing was saved yet.
            if (_oldAlarmResetMode == null)
                if (mode != ((AlarmResetMode & (uint)0x80) == 0))
                    _oldAlarmResetMode = AlarmResetMode;
            AlarmResetMode = (byte)((uint)AlarmResetMode & (uint)0x7f);
            if (!mode)
                AlarmResetMode |= (byte)0x80;
        }
        public void SetLowAlarmAckMode(bool mode)
        {
            // Same scheme as SetAlarmAckMode, applied to bit 0x40.
            if (_oldAlarmResetMode == null)
                if (mode != ((AlarmResetMode & (uint)0x40) == 0))
                    _oldAlarmResetMode = AlarmResetMode;
            AlarmResetMode = (byte)((uint)AlarmResetMode & (uint)0xbf);
            if (!mode)
                AlarmResetMode |= (byte)0x40;
        }
        [XmlIgnore]
        public List<string> OldValue
        {
            get
            {
                List<string> l = new List<string>();
                // Mirror of NewValue that uses the recorded baseline values. The reset-mode lines
                // show the old bit states, and the gas line shows the gas captured by the Gas
                // setter.
                if (!string.IsNullOrEmpty(_sensor_original))
                    l.Add(_sensor_original);

                if (!string.IsNullOrEmpty(_old_SerialNumber))
                    l.Add(string.Format(AppResources.SensorNSerialnumber, (SensorNumber + 1)) + " " + _old_SerialNumber);
                if (_old_ResponseFactor != null)
                    l.Add("CF " + ((double)(_old_ResponseFactor.Value) / 100.0).ToString("F2"));
                if (_old_Units != null)
                    l.Add(AppResources.SensorUnits + " " + (_old_Units.GetDescription<SensorUnits>()));
                if (_alarm_original != null)
                {
                    if (_alarm_original.Count > 0)
                    {
                        l.Add(AppResources.Alarms);
                        foreach (AlarmChangeDetail ac in _alarm_original)
                        {
                            l.Add(ac.Message);
                        }
                    }
                }
                if (_oldAlarmResetMode != null)
                {
                    {
                        if ((_oldAlarmResetMode.Value & (uint)0x80) != (AlarmResetMode & (uint)0x80))
                            l.Add(AppResources.AlarmAck + " " + (((uint)_oldAlarmResetMode.Value & (uint)0x80) == (uint)0x80 ? AppResources.Off : AppResources.On));
                    }
                    {
                        if ((_oldAlarmResetMode.Value & (uint)0x40) != (AlarmResetMode & (uint)0x40))
                            l.Add(AppResources.LowAlarmAck + " " + (((uint)_oldAlarmResetMode.Value & (uint)0x40) == 0x40 ? AppResources.Off : AppResources.On));
                    }
                    {
                        if ((_oldAlarmResetMode & (uint)0x01) != (AlarmResetMode & (uint)0x01))
                            l.Add(AppResources.AlarmReset + " " + (((uint)_oldAlarmResetMode.Value & (uint)0x01) == 0x01 ? AppResources.Latch : AppResources.Auto));
                    }

                }
                if (_old_GasID != null)
                {
                    if (_OldGas != null)
                    {
                        l.Add(AppResources.MeasureGas + " " + _OldGas.Label);

                    }
                }

                return l;
            }
        }



        /// <summary>
        /// Removes change records whose current value equals the baseline, counts the rest, and
        /// adds or removes this setting in the device's change list. Run it after edits so OldValue
        /// and NewValue hold only real differences.
        /// </summary>
        public bool HasSettingChanged(IDevice device)
        {
            int changed = 0;
            if (!string.IsNullOrEmpty(_old_SerialNumber))
            {
                // A reverted serial is reset to string.Empty, which the serial checks treat as
                // unchanged.
                if (_old_SerialNumber == _SerialNumber)
                    _old_SerialNumber = string.Empty;
                else
                    changed++;
            }
            if (!string.IsNullOrEmpty(_sensor_original))
            {
                // Swapping a sensor back to its original type makes both labels equal, so both are
                // cleared.
                if (_sensor_original == _sensor_change)
                    _sensor_original = _sensor_change = null;
                else changed++;
            }

            if (_old_ResponseFactor != null)
            {
                if (_old_ResponseFactor.Value == _ResponseFactor)
                    _old_ResponseFactor = null;
                else changed++;
            }
            if (_old_Units != null)
            {
                if (_old_Units.Value == _Units)
                    _old_Units = null;
                else changed++;
            }
            if (_alarm_original != null)
            {
                // Removes matching original/current pairs one at a time and restarts the scan
                // after each removal, because indices shift. The lists are parallel since
                // AddAlarmChange adds to both together. changed can count a pair more than once
                // across restarts, but it is only tested against zero.
                bool found = true;
                while (found)
                {
                    found = false;
                    for (int i = 0; i < _alarm_original.Count; i++)
                    {
                        if (_alarm_original[i].Equals(_alarm_changes[i]))
                        {
                            _alarm_original.RemoveAt(i);
                            _alarm_changes.RemoveAt(i);
                            found = true;
                            break;
                        }
                        else
                            changed++;
                    }
                }
            }
            // Null reads as equal to the current mode, so an unrecorded mode counts as unchanged.
            if (_oldAlarmResetMode.GetValueOrDefault(AlarmResetMode) == AlarmResetMode)
                _oldAlarmResetMode = null;
            else
                changed++;

            if (_old_GasID != null)
            {
                // A reverted gas clears both the old ID and the captured old gas, so the next Gas
                // assignment can capture again.
                if (_old_GasID.Value == _GasID)
                {
                    _old_GasID = null;
                    _OldGas = null;
                }
                else changed++;
            }
            if (changed > 0)
                device.AddChange(this);
            else
                device.RemoveChange(this);


            return changed>0;

        }

        private string AlarmChangeMessage(int alarm, string label)
        {
            // 0xffff is the unset marker, so it is reported as unset instead of being converted.
            if (Alarms[alarm] == 0xffff)
                return SensorDefinition.Label + " " + label + " " + AppResources.alarm + " " + AppResources.unset;
            return SensorDefinition.Label + " " + label + " " + AppResources.alarm + " " + ValueToString(Alarms[alarm]);
        }

        public void AddAlarmChange(int alarm, string label, ushort value)
        {
            if (_alarm_changes == null)
                _alarm_changes = new List<AlarmChangeDetail>();
            if (_alarm_original == null)
                _alarm_original = new List<AlarmChangeDetail>();

            AlarmChangeDetail original = null;

            // The first change to an alarm builds the original message from the value still in
            // Alarms, and both lists get an entry at the same index. Later changes to that alarm
            // only rewrite the current message, so the original stays the baseline.
            AlarmChangeDetail now = _alarm_changes.Where(f => f.Alarm == alarm).FirstOrDefault();
            if (now == null)
            {
                now = new AlarmChangeDetail { Alarm = alarm };
                original = new AlarmChangeDetail { Alarm = alarm };
                original.Message = AlarmChangeMessage(alarm, label);
                _alarm_original.Add(original);
                _alarm_changes.Add(now);
            }
                // The value is written before the message is rebuilt because AlarmChangeMessage
                // reads Alarms[alarm].
                Alarms[alarm] = value;
                now.Message = AlarmChangeMessage(alarm, label);

        }

        private string _newValue;
        private string _sensor_change;
        private string _sensor_original;
        private List<AlarmChangeDetail> _alarm_changes;
        private List<AlarmChangeDetail> _alarm_original;
        private byte? _oldAlarmResetMode = null;

        /// <summary>
        /// SensorReset is raised on every Units assignment and at the end of ResetSensor, after the
        /// new definition and defaults are in place.
        /// </summary>
        public delegate void HandleSensorReset(SensorConfig c);
        public event HandleSensorReset SensorReset;
        /// <summary>
        /// Makes the current values the baseline. Every old-value record is cleared, the alarm
        /// lists are replaced with empty ones, and the serial marker becomes string.Empty, which
        /// the serial checks read as no change.
        /// </summary>
        public void ClearChanges()
         {
            _oldAlarmResetMode = null;
            _sensor_original = null;
            _sensor_change = null;
            _alarm_changes = new List<AlarmChangeDetail>();
            _alarm_original = new List<AlarmChangeDetail>();
            _old_Units = null;
            _old_GasID = null;
            _OldGas = null;
            _old_ResponseFactor = null;
            _old_SerialNumber = string.Empty;
        }
        public void CreateDefault(IDevice device, object data)
        {
            // data must be a boxed int slot index; unboxing any other type throws
            // InvalidCastException.
            SensorNumber = (byte)(int)data;
            Alarms = new ushort[5];
            // A valid slot takes its first optional sensor, its first units option and the
            // device's default alarms.
            if (SensorNumber < device.SensorSlots.Count)
            {
                SensorDefinition = device.SensorSlots[SensorNumber].OptionalSensors[0];
                SensorType = (UInt32)SensorDefinition.ID;
                AlarmTypes = SensorDefinition.AlarmType;
                _Units = SensorDefinition.UnitsOptions[0];
                for (int i = 0; i < 5; i++)
                {
                    Alarms[i] = device.DefaultAlarm(SensorDefinition, i);
                }
            }
            else
            {
                // An index past the slots becomes an empty slot: type 0 (so hasGasTable is false),
                // no alarm types, units mg and every alarm 0xffff (unset). Slot 0's first
                // definition is still assigned, so the definition-backed properties keep working.
                SensorDefinition = device.SensorSlots[0].OptionalSensors[0];
                SensorType = 0;
                AlarmTypes = 0;
                _Units = SensorUnits.mg;
                for (int i = 0; i < 5; i++)
                {
                    Alarms[i] = 0xffff;
                }
            }
            // Backing fields are set directly, so nothing is tracked and SensorReset is not
            // raised; a factor of 100 means 1.00. ClearChanges runs last to make these defaults
            // the baseline.
            _ResponseFactor = 100;
            AlarmResetMode = 0x60;
            ClearChanges();
        }
        /// <summary>
        /// Records the sensor swap as a change, then loads defaults from the new definition: the
        /// first gas option and its factor, the first units option and the device's default alarms.
        /// </summary>
        public void ResetSensor(IDevice device, ISensorDefinition previous, ISensorDefinition sensor)
        {
            // The first recorded original survives ClearChanges. Swapping A to B to C still
            // reports A as the original, and swapping back to A lets HasSettingChanged clear both
            // labels.
            string original = _sensor_original;
            ClearChanges();
            _sensor_original = original;
            if (string.IsNullOrEmpty(_sensor_original))
                _sensor_original = AppResources.Sensor + " " + (SensorNumber + 1).ToString() + " " + previous.Label;

            SensorType = (UInt32)sensor.ID;

            _sensor_change = AppResources.Sensor + " " + (SensorNumber + 1).ToString() + " " + sensor.Label;

            _alarm_changes = new List<AlarmChangeDetail>();
            _alarm_original = new List<AlarmChangeDetail>();


            SensorDefinition = sensor;
            // Gas sensors take their first gas option. Gas, units and alarms are written to
            // backing fields after ClearChanges, so only the sensor swap appears in OldValue and
            // NewValue.
            if (SensorDefinition is IGasSensorDefinition)
            {
                _Gas = (SensorDefinition as IGasSensorDefinition).GasOptions[0];
                _GasName = _Gas.Label;
                _GasID = _Gas.ID;
                _ResponseFactor = (uint)(_Gas.ResponseFactor * 100);
            }
            _Units = SensorDefinition.UnitsOptions[0];
            AlarmTypes = sensor.AlarmType;
            Alarms = new ushort[5];
            for (int i = 0; i < 5; i++)
            {
                Alarms[i] = device.DefaultAlarm(SensorDefinition, i);
            }


            SensorReset?.Invoke(this);

        }

        public void ResolveGas()
        {
            if (hasGasTable)
            {
                // Finds the gas option whose label equals the stored GasName. A match replaces ID
                // and factor through the backing fields, untracked; with no match _Gas becomes
                // null and GasID and ResponseFactor keep their stored values.
                _Gas = (SensorDefinition as IGasSensorDefinition).GasOptions.Where(f => f.Label == GasName).FirstOrDefault();
                if (_Gas != null)
                {
                    _ResponseFactor = (uint)(_Gas.ResponseFactor * 100);
                    _GasID = _Gas.ID;
                }
            }
        }

        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            // The full write is built only when Sending is set and SendRaw is not. Multi-byte
            // values use BitConverter's host byte order and strings fill fixed 16-byte fields.
            // Offsets: 0 number, 1 type, 2 install time, 6 serial, 22 alarms, 32 alarm types, 34
            // reset mode, 35 units, 36 factor, 40 gas label, 56 calibration time, 60 bump time.
            if (Sending && !SendRaw)
            {
                Data = new byte[Length];
                int v = 0;
                Data[v++] = SensorNumber;
                // SensorType is cut to its low byte, matching the single byte ProcessResponse
                // reads.
                Data[v++] = (Byte)SensorType;
                Array.Copy(BitConverter.GetBytes(InstallTime), 0, Data, v, 4);
                v += 4;
                Array.Copy(StringExtensions.GetBytes(SerialNumber, 16), 0, Data, v, 16);
                v += 16;
                for (int i = 0; i < 5; i++)
                {
                    Array.Copy(BitConverter.GetBytes(Alarms[i]), 0, Data, v, 2);
                    v += 2;
                }
                Array.Copy(BitConverter.GetBytes(AlarmTypes), 0, Data, v, 2);
                v += 2;
                Data[v++] = AlarmResetMode;
                Data[v++] = (byte)Units;
                Array.Copy(BitConverter.GetBytes(_ResponseFactor), 0, Data, v, 4);
                v += 4;
                // With no resolved gas, a single space is sent as the label.
                if (_Gas == null)
                    Array.Copy(StringExtensions.GetBytes(" ", 16), 0, Data, v, 16);
                else
                    Array.Copy(StringExtensions.GetBytes(_Gas.Label, 16), 0, Data, v, 16);
                v += 16;
                Array.Copy(BitConverter.GetBytes(LastCalTime), 0, Data, v, 4);
                v += 4;
                Array.Copy(BitConverter.GetBytes(LastBumpTime), 0, Data, v, 4);
                v += 4;

                return base.GetBytes(route, no_pin);
            }
            else
            {
                // Otherwise, unless SendRaw is set, the request payload is just the sensor number.
                if (!SendRaw)
                {
                    Byte[] b = new byte[1];
                    b[0] = SensorNumber;
                    return DoGetBytes(route, b, no_pin);
                }
                return base.GetBytes(route, no_pin);
            }


        }

        public void DebugAlarms()
        {
            for(int i = 0; i < 5; i++)
            {
                Log.Debug("Alarm " + i.ToString() + " value:" + Alarms[i].ToString());
            }
            Log.Debug("AlarmTypes: " + AlarmTypes.ToString("X4"));
        }
        //Process the Repsonse and copy appropriate data accross
        public override bool ProcessResponse()
        {
            
            // Parses the layout GetBytes writes, but only after the base class accepts the
            // response. Serial and units go to backing fields while factor and gas name go through
            // tracking setters, so the ClearChanges at the end is what leaves no recorded change.
            // SensorDefinition and Gas are not updated from the new type or name here.
            if (base.ProcessResponse())
            {
                int v = 0;
                SensorNumber = Data[v++];
                SensorType = (uint)Data[v++];
                Log.Debug("SensorSnapshot " + SensorNumber.ToString() + " type"+ SensorType.ToString());
                InstallTime = BitConverter.ToUInt32(Data, v);
                v += 4;
                _SerialNumber = StringExtensions.ByteToString(Data, v, 16);
                v += 16;
                Alarms = new UInt16[5];
                for (int i = 0; i < 5; i++)
                {
                    Alarms[i] = BitConverter.ToUInt16(Data, v);
                    v += 2;
                }
                AlarmTypes = (UInt16)BitConverter.ToUInt16(Data, v);
                v += 2;
                AlarmResetMode = Data[v];
                v++;
                _Units = (SensorUnits)Data[v];
                v++;
                ResponseFactor = BitConverter.ToUInt32(Data, v);
                v += 4;
                GasName = StringExtensions.ByteToString(Data, v, 16);
                v += 16;
                LastCalTime = BitConverter.ToUInt32(Data, v);
                v += 4;
                LastBumpTime = BitConverter.ToUInt32(Data, v);
                v += 4;
                // The parsed serial is checked, with AppResources.NotSet given as the fallback
                // text.
                _SerialNumber = _SerialNumber.ValidateSerialString(AppResources.NotSet);
                //no changes so clear everything
                ClearChanges();
                Log.Debug("Tapped Sensor " + SensorNumber.ToString() + " config: Type:" + SensorType.ToString());
                DebugAlarms();
                return true;
            }
            return false;
        }

        public void Save(XmlWriter xml)
        {
            Log.Debug("Saving " + ElementName);
            xml.WriteRaw(SerializeToString());
        }

        public static SensorConfig LoadMessage(string content, IDevice device)
        {
            // XmlIgnore members are not restored. The definition is looked up in the slot by
            // SensorType and is null when none matches; an out-of-range SensorNumber throws.
            // ResolveGas then fills the gas, and ClearChanges discards changes recorded by setters
            // during deserialising.
            using (TextReader sr = new StringReader(content))
            {

                XmlSerializer s = new XmlSerializer(typeof(SensorConfig));
                SensorConfig d = (SensorConfig)s.Deserialize(sr);
                d.SensorDefinition = device.SensorSlots[d.SensorNumber].OptionalSensors.Where(f => f.ID == d.SensorType).FirstOrDefault();
                d.ResolveGas();
                d.ClearChanges();
                return d;
            }


        }

        [XmlIgnore]
        public virtual string ElementName
        {
            get { return SettingUID; }
        }
    }

    public class AlarmChangeDetail
    {
        public int Alarm { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// obj must be an AlarmChangeDetail with a non-null Message. Two details are equal when
        /// both the alarm index and the message text match.
        /// </summary>
        public override bool Equals(object obj)
        {
            AlarmChangeDetail o = obj as AlarmChangeDetail;
            return o.Alarm == Alarm && o.Message.Equals(Message);
        }
    }
}
