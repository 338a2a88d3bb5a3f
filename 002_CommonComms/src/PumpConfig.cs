/*
 * Holds a pump's settings as one 29-byte message, command 21, which is read from and written to
 * the device, and tracks edits so before and after values can be listed. ProcessResponse unpacks a
 * received payload into the backing fields and then clears the baselines. GetBytes packs the
 * fields back in the same layout. The first time a public setter changes a value, it records the
 * value it replaced. NewValue, OldValue and HasSettingChanged read those baselines to list edits
 * and to register this object with the device. Save and LoadMessage move the settings through XML.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using ComplianceInterfaces;

namespace CommonComms
{
    public class PumpConfig : SendableCommsMessage, ISettingChanged, ISaveableSetting
    {
        /// <summary>
        /// Packed flag byte, sent as payload byte 0. The six bool setters keep bits 0x01 through
        /// 0x20 in step with their fields.
        /// </summary>
        byte _Enables;
        /// <summary>
        /// Each setting pairs a current value with a nullable baseline. The baseline is null while
        /// the setting is unedited and otherwise holds the value from before the first edit. The
        /// serial number uses an empty string instead of null for the same purpose.
        /// </summary>
        bool?   _old_PumpControl;           bool _PumpControl;         
        bool?   _old_PumpRun;               bool _PumpRun;             
        bool?   _old_CurrentAlarmEnable;    bool _CurrentAlarmEnable;  
        bool?   _old_FastPumpSpeed;         bool _FastPumpSpeed;        
        bool?   _old_FlowSensorEnable;      bool _FlowSensorEnable;
        bool?   _old_InertMode;             bool _InertMode;
        ushort? _old_VacuumAlarm;           ushort _VacuumAlarm;
        ushort? _old_LackBlockReadingVacuum;ushort _LackBlockReadingVacuum;
        ushort? _old_PumpStallCurrent;      ushort _PumpStallCurrent;
        ushort? _old_LastBlockedCurrent;    ushort _LastBlockedCurrent;
        ushort? _old_IdealCurrent;          ushort _IdealCurrent;
        ushort? _old_PumpBlockPass;         ushort _PumpBlockPass;
        string _old_SerialNumber;           string _SerialNumber;

        public PumpConfig()
        {
            Command = 21; // 0x15
            // Payload size is 29 bytes: 1 enables byte, six ushorts (12 bytes), 6 bytes skipped,
            // then 10 serial bytes. GetBytes and ProcessResponse both depend on this layout.
            Length = 29;
        }

        /// <summary>
        /// Writes the raw byte only. The six bool fields and their baselines keep their values, so
        /// after this setter they can differ from these bits.
        /// </summary>
        public byte Enables
        {
            get{return _Enables;}
            set{_Enables = value;}
        }

        #region Pump Enables / Options
        public bool PumpControl
        {
            get{return _PumpControl;}
            set
            {
                // The baseline is taken only on the first assignment that differs. If the value
                // starts true and is set false and then true again, the baseline stays true, and
                // HasSettingChanged later drops it as unchanged.
                if (!_old_PumpControl.HasValue && _PumpControl != value) _old_PumpControl = _PumpControl;
                _PumpControl = value;
                // Bit 0x01. Clearing ANDs with the complement 0xFE, so the other flag bits are
                // untouched.
                if (_PumpControl)
                    _Enables |= 0x01;
                else
                    _Enables &= 0xFE;
            }
        }
        public bool PumpRun
        {
            get{return _PumpRun;}
            set
            {
                if (!_old_PumpRun.HasValue && _PumpRun != value) _old_PumpRun = _PumpRun;
                _PumpRun = value;
                // Bit 0x02, cleared with mask 0xFD.
                if (_PumpRun)
                    _Enables |= 0x02;
                else
                    _Enables &= 0xFD;
            }
        }
        public bool CurrentAlarmEnable
        {
            get{return _CurrentAlarmEnable;}
            set
            {
                if (!_old_CurrentAlarmEnable.HasValue && _CurrentAlarmEnable != value) _old_CurrentAlarmEnable = _CurrentAlarmEnable;
                _CurrentAlarmEnable = value;
                // Bit 0x04, cleared with mask 0xFB.
                if (_CurrentAlarmEnable)
                    _Enables |= 0x04;
                else
                    _Enables &= 0xFB;
            }
        }
        public bool FastPumpSpeed
        {
            get{return _FastPumpSpeed;}
            set
            {
                if (!_old_FastPumpSpeed.HasValue && _FastPumpSpeed != value) _old_FastPumpSpeed = _FastPumpSpeed;
                _FastPumpSpeed = value;
                // Bit 0x08, cleared with mask 0xF7.
                if (_FastPumpSpeed)
                    _Enables |= 0x08;
                else
                    _Enables &= 0xF7;
            }
        }
        public bool FlowSensorEnable
        {
            get{return _FlowSensorEnable;}
            set
            {
                if (!_old_FlowSensorEnable.HasValue && _FlowSensorEnable != value) _old_FlowSensorEnable = _FlowSensorEnable;
                _FlowSensorEnable = value;
                // Bit 0x10, cleared with mask 0xEF.
                if (_FlowSensorEnable)
                    _Enables |= 0x10;
                else
                    _Enables &= 0xEF;
            }
        }
        public bool InertMode
        {
            get{return _InertMode;}
            set
            {
                if (!_old_InertMode.HasValue && _InertMode != value) _old_InertMode = _InertMode;
                _InertMode = value;
                // Bit 0x20, cleared with mask 0xDF.
                if (_InertMode)
                    _Enables |= 0x20;
                else
                    _Enables &= 0xDF;
            }
        }
        #endregion
        #region Pump current thresholds
        public ushort VacuumAlarm
        {
            get{return _VacuumAlarm;}
            // Follows the same first-change baseline rule as the bool setters, but touches no bit
            // in _Enables.
            set{if (!_old_VacuumAlarm.HasValue && _VacuumAlarm != value) _old_VacuumAlarm = _VacuumAlarm; _VacuumAlarm = value;}
        }
        public ushort LackBlockReadingVacuum
        {
            get{return _LackBlockReadingVacuum;}
            set{if (!_old_LackBlockReadingVacuum.HasValue && _LackBlockReadingVacuum != value) _old_LackBlockReadingVacuum = _LackBlockReadingVacuum; _LackBlockReadingVacuum = value;}
        }
        public ushort PumpStallCurrent
        {
            get{return _PumpStallCurrent;}
            set{if (!_old_PumpStallCurrent.HasValue && _PumpStallCurrent != value) _old_PumpStallCurrent = _PumpStallCurrent; _PumpStallCurrent = value;}
        }
        public ushort LastBlockedCurrent
        {
            get{return _LastBlockedCurrent;}
            set{if (!_old_LastBlockedCurrent.HasValue && _LastBlockedCurrent != value) _old_LastBlockedCurrent = _LastBlockedCurrent; _LastBlockedCurrent = value;}
        }
        public ushort IdealCurrent
        {
            get{return _IdealCurrent;}
            set{if (!_old_IdealCurrent.HasValue && _IdealCurrent != value) _old_IdealCurrent = _IdealCurrent; _IdealCurrent = value;}
        }
        #endregion

        public ushort PumpBlockPass
        {
            get{return _PumpBlockPass;}
            set{if (!_old_PumpBlockPass.HasValue && _PumpBlockPass != value) _old_PumpBlockPass = _PumpBlockPass; _PumpBlockPass = value;}
        }

        public string SerialNumber
        {
            get{return _SerialNumber;}
            // An empty string stands for "no baseline". When the serial was null or empty before
            // an edit, the baseline stays empty, so NewValue, OldValue and HasSettingChanged do
            // not report that edit.
            set{if (String.IsNullOrEmpty(_old_SerialNumber)&&_SerialNumber != value) _old_SerialNumber = _SerialNumber; _SerialNumber = value;}
        }

        #region Comparing
        /// <summary>
        /// Drops every baseline so the current values become the reference point. ProcessResponse,
        /// CreateDefault and LoadMessage call it after loading values.
        /// </summary>
        public void ClearChanges()
        {
            _old_CurrentAlarmEnable = null;
            _old_FastPumpSpeed = null;
            _old_FlowSensorEnable = null;
            _old_InertMode = null;
            _old_LastBlockedCurrent = null;
            _old_PumpBlockPass = null;
            _old_IdealCurrent = null;
            _old_VacuumAlarm = null;
            _old_LackBlockReadingVacuum = null;
            _old_PumpStallCurrent = null;

            _old_PumpControl = null;
            _old_PumpRun = null;
            // Set to empty rather than null; the serial checks treat both the same way.
            _old_SerialNumber = String.Empty;
        }
        #endregion

        #region ISettingChanged
        /// <summary>
        /// The defaults are written to the backing fields directly, skipping the setters, so
        /// _Enables gets the matching bits here and no baselines are recorded. ClearChanges then
        /// drops any baselines left from earlier edits.
        /// </summary>
        public void CreateDefault(ComplianceInterfaces.IDevice device, Object data)
        {
            _PumpControl = true;
            _PumpRun = false;
            _PumpStallCurrent = 0;
            _CurrentAlarmEnable = true;
            _FastPumpSpeed = false;
            _LastBlockedCurrent = 30;
            _FlowSensorEnable = true;
            _PumpBlockPass = 1;
            _IdealCurrent = 100;
            _InertMode = false;
            _VacuumAlarm = 0;
            _LackBlockReadingVacuum = 0;
            // 0x01 | 0x04 | 0x10 = 0x15, the bits of the three flags set true above, with the
            // PumpRun, FastPumpSpeed and InertMode bits clear.
            _Enables = 0x01 | 0x04 | 0x10;
            _SerialNumber = String.Empty;
            ClearChanges();
        }

        /// <summary>
        /// Runs only when the base call returns true. It reads fixed offsets from Data: flags at 0,
        /// six ushorts at 1–12 in host byte order, 13–18 skipped, and the serial at 19–28.
        /// </summary>
        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {
                int at = 0;
                // Fields are written directly rather than through the setters, so loading a
                // response records no baselines.
                _Enables = Data[at]; _PumpControl  = ((_Enables & 0x01)==1); _PumpRun = ((_Enables & 0x02)==2);
                _CurrentAlarmEnable = ((Data[at]&0x04)==0x04);
                _FastPumpSpeed = ((Data[at]&0x08)==0x08);
                _FlowSensorEnable=((Data[at]&0x10)==0x10);
                _InertMode = ((Data[at]&0x20)==0x20);
                at++;
                _VacuumAlarm=BitConverter.ToUInt16(Data, at); at += 2;
                _LackBlockReadingVacuum=BitConverter.ToUInt16(Data,at); at += 2;
                _PumpStallCurrent=BitConverter.ToUInt16(Data,at); at += 2;
                _LastBlockedCurrent=BitConverter.ToUInt16(Data,at); at += 2;
                _IdealCurrent=BitConverter.ToUInt16(Data,at); at += 2;
                _PumpBlockPass=BitConverter.ToUInt16(Data,at); at += 2;
                // Three 2-byte values in the payload are skipped and not stored, which moves at
                // from 13 to 19.
                at += 2; at += 2; at += 2;
                // Reads the 10 serial bytes that start at offset 19.
                _SerialNumber=Data.ByteToString(at,10); at += 10;
                // An empty serial is replaced by the localized NotSet text, so the stored serial
                // is never empty after a response.
                if (String.IsNullOrEmpty(_SerialNumber))
                    _SerialNumber = Language.ResX.AppResources.NotSet;

                // The values just read become the new reference, so nothing loaded from the device
                // is listed as an edit.
                ClearChanges();
                ComplianceDebug.Log.Debug("Tapped PumpConfig");
                return true;
            }
            return false;
        }

        /// <summary>
        /// The payload is rebuilt from the current fields only when this message is being sent and
        /// not as raw bytes. Otherwise the base class builds the frame.
        /// </summary>
        public override byte[] GetBytes(ComplianceInterfaces.CommsChannel route, bool no_pin = false)
        {
            if (Sending && !SendRaw)
            {
                // A fresh array starts zeroed, so the six skipped bytes at 13–18 go out as zero.
                Data = new byte[29];
                int at = 0;
                int len = 4;
                Data[at] = _Enables; at++;
                // Each ushort is copied in host byte order, which matches how ProcessResponse
                // reads it with BitConverter.
                len = 2; System.Array.Copy(BitConverter.GetBytes(_VacuumAlarm), 0, Data, at, len); at += len;
                len = 2; System.Array.Copy(BitConverter.GetBytes(_LackBlockReadingVacuum), 0, Data, at, len); at += len;
                len = 2; System.Array.Copy(BitConverter.GetBytes(_PumpStallCurrent), 0, Data, at, len); at += len;
                len = 2; System.Array.Copy(BitConverter.GetBytes(_LastBlockedCurrent), 0, Data, at, len); at += len;
                len = 2; System.Array.Copy(BitConverter.GetBytes(_IdealCurrent), 0, Data, at, len); at += len;
                len = 2; System.Array.Copy(BitConverter.GetBytes(_PumpBlockPass), 0, Data, at, len); at += len;
                at += 2; at += 2; at += 2;
                // Goes through the property and GetBytes(10), and copies exactly 10 bytes into
                // offsets 19–28.
                len = 10; System.Array.Copy(SerialNumber.GetBytes(10), 0, Data, at, len); at += len;

                return DoGetBytes(route, Data, no_pin);
            }
            return base.GetBytes(route, no_pin);
        }

        /// <summary>
        /// Kept out of XML. Lists the current value of each edited setting as a localized label
        /// followed by the value.
        /// </summary>
        [XmlIgnoreAttribute]
        public List<String> NewValue
        {
            get
            {
                List<String> _change = new List<string>();
                if (_old_PumpControl.HasValue)
                    _change.Add(Language.ResX.AppResources.PumpControl + " " + ((_PumpControl)?Language.ResX.AppResources.PumpControlAuto:Language.ResX.AppResources.PumpControlOverride));
                if (_old_PumpRun.HasValue)
                    _change.Add(Language.ResX.AppResources.PumpRun + " " + ((_PumpRun)?Language.ResX.AppResources.On:Language.ResX.AppResources.Off));
                if (_old_CurrentAlarmEnable.HasValue)
                    _change.Add(Language.ResX.AppResources.PumpCurrentAlarm + " " + ((_CurrentAlarmEnable)?Language.ResX.AppResources.On:Language.ResX.AppResources.Off));
                if (_old_FlowSensorEnable.HasValue)
                    _change.Add(Language.ResX.AppResources.PumpEnableFlowSensor + " " + ((_FlowSensorEnable)?Language.ResX.AppResources.Yes:Language.ResX.AppResources.No));
                if (_old_PumpBlockPass.HasValue)
                    _change.Add(Language.ResX.AppResources.PumpFlowInterval + " " + _PumpBlockPass.ToString());
                if (_old_FastPumpSpeed.HasValue)
                    _change.Add(Language.ResX.AppResources.PumpSpeed + " " + ((_FastPumpSpeed)?Language.ResX.AppResources.PumpSpeedFast:Language.ResX.AppResources.PumpSpeedNormal));
                if (_old_LastBlockedCurrent.HasValue)
                    _change.Add(Language.ResX.AppResources.PumpFlowAlarm + " " + _LastBlockedCurrent.ToString());
                if (_old_IdealCurrent.HasValue)
                    _change.Add(Language.ResX.AppResources.PumpFlowWarning + " " + _IdealCurrent.ToString());
                if (_old_InertMode.HasValue)
                    _change.Add(Language.ResX.AppResources.PumpInertMode + " " + ((_InertMode)?Language.ResX.AppResources.On:Language.ResX.AppResources.Off));
                if (_old_LackBlockReadingVacuum.HasValue)
                    _change.Add(Language.ResX.AppResources.PumpMinCurrent + " " + _LackBlockReadingVacuum.ToString());
                if (_old_VacuumAlarm.HasValue)
                    _change.Add(Language.ResX.AppResources.PumpMaxCurrent + " " + _VacuumAlarm.ToString());
                if (_old_PumpStallCurrent.HasValue)
                    _change.Add(Language.ResX.AppResources.PumpStallCurrent + " " + _PumpStallCurrent.ToString());
                if (!String.IsNullOrEmpty(_old_SerialNumber))
                    _change.Add(Language.ResX.AppResources.PumpSerialNumber + " " + _SerialNumber);
                return _change;
            }
        }

        /// <summary>
        /// Uses the same conditions in the same order as NewValue, so entry i of each list
        /// describes the same setting. Here each entry shows the baseline.
        /// </summary>
        [XmlIgnoreAttribute]
        public List<String> OldValue
        {
            get
            {
                List<String> _change = new List<string>();
                if (_old_PumpControl.HasValue)
                    _change.Add(Language.ResX.AppResources.PumpControl + " " + ((_old_PumpControl.Value)?Language.ResX.AppResources.PumpControlAuto:Language.ResX.AppResources.PumpControlOverride));
                if (_old_PumpRun.HasValue)
                    _change.Add(Language.ResX.AppResources.PumpRun + " " + ((_old_PumpRun.Value)?Language.ResX.AppResources.On:Language.ResX.AppResources.Off));
                if (_old_CurrentAlarmEnable.HasValue)
                    _change.Add(Language.ResX.AppResources.PumpCurrentAlarm + " " + ((_old_CurrentAlarmEnable.Value)?Language.ResX.AppResources.On:Language.ResX.AppResources.Off));
                if (_old_FlowSensorEnable.HasValue)
                    _change.Add(Language.ResX.AppResources.PumpEnableFlowSensor + " " + ((_old_FlowSensorEnable.Value)?Language.ResX.AppResources.Yes:Language.ResX.AppResources.No));
                if (_old_PumpBlockPass.HasValue)
                    _change.Add(Language.ResX.AppResources.PumpFlowInterval + " " + _old_PumpBlockPass.Value.ToString());
                if (_old_FastPumpSpeed.HasValue)
                    _change.Add(Language.ResX.AppResources.PumpSpeed + " " + ((_old_FastPumpSpeed.Value)?Language.ResX.AppResources.PumpSpeedFast:Language.ResX.AppResources.PumpSpeedNormal));
                if (_old_LastBlockedCurrent.HasValue)
                    _change.Add(Language.ResX.AppResources.PumpFlowAlarm + " " + _old_LastBlockedCurrent.Value.ToString());
                if (_old_IdealCurrent.HasValue)
                    _change.Add(Language.ResX.AppResources.PumpFlowWarning + " " + _old_IdealCurrent.Value.ToString());
                if (_old_InertMode.HasValue)
                    _change.Add(Language.ResX.AppResources.PumpInertMode + " " + ((_old_InertMode.Value)?Language.ResX.AppResources.On:Language.ResX.AppResources.Off));
                if (_old_LackBlockReadingVacuum.HasValue)
                    _change.Add(Language.ResX.AppResources.PumpMinCurrent + " " + _old_LackBlockReadingVacuum.Value.ToString());
                if (_old_VacuumAlarm.HasValue)
                    _change.Add(Language.ResX.AppResources.PumpMaxCurrent + " " + _old_VacuumAlarm.Value.ToString());
                if (_old_PumpStallCurrent.HasValue)
                    _change.Add(Language.ResX.AppResources.PumpStallCurrent + " " + _old_PumpStallCurrent.Value.ToString());
                if (!String.IsNullOrEmpty(_old_SerialNumber))
                    _change.Add(Language.ResX.AppResources.PumpSerialNumber + " " + _old_SerialNumber);
                return _change;
            }
        }

        /// <summary>
        /// Settles the baselines: for each setting, a missing baseline or one equal to the current
        /// value is cleared, and any other counts as a change. For example, PumpBlockPass set from
        /// 1 to 5 and back to 1 keeps baseline 1, which equals the current 1, so it is cleared and
        /// not counted.
        /// </summary>
        public bool HasSettingChanged(ComplianceInterfaces.IDevice device)
        {
            int changed_items = 0;
            // GetValueOrDefault(current) turns a null baseline into the current value, so both a
            // null baseline and an unchanged one compare equal.
            if (_old_PumpStallCurrent.GetValueOrDefault(_PumpStallCurrent) == _PumpStallCurrent) _old_PumpStallCurrent = null; else changed_items++;
            if (_old_VacuumAlarm.GetValueOrDefault(_VacuumAlarm) == _VacuumAlarm) _old_VacuumAlarm = null; else changed_items++;
            if (_old_LackBlockReadingVacuum.GetValueOrDefault(_LackBlockReadingVacuum) == _LackBlockReadingVacuum) _old_LackBlockReadingVacuum = null; else changed_items++;
            if (_old_InertMode.GetValueOrDefault(_InertMode) == _InertMode) _old_InertMode = null; else changed_items++;
            if (_old_LastBlockedCurrent.GetValueOrDefault(_LastBlockedCurrent) == _LastBlockedCurrent) _old_LastBlockedCurrent = null; else changed_items++;
            if (_old_IdealCurrent.GetValueOrDefault(_IdealCurrent) == _IdealCurrent) _old_IdealCurrent = null; else changed_items++;
            if (_old_FastPumpSpeed.GetValueOrDefault(_FastPumpSpeed) == _FastPumpSpeed) _old_FastPumpSpeed = null; else changed_items++;
            if (_old_PumpBlockPass.GetValueOrDefault(_PumpBlockPass) == _PumpBlockPass) _old_PumpBlockPass = null; else changed_items++;
            if (_old_FlowSensorEnable.GetValueOrDefault(_FlowSensorEnable) == _FlowSensorEnable) _old_FlowSensorEnable = null; else changed_items++;
            if (_old_CurrentAlarmEnable.GetValueOrDefault(_CurrentAlarmEnable) == _CurrentAlarmEnable) _old_CurrentAlarmEnable = null; else changed_items++;
            if (_old_PumpControl.GetValueOrDefault(_PumpControl) == _PumpControl) _old_PumpControl = null; else changed_items++;
            if (_old_PumpRun.GetValueOrDefault(_PumpRun) == _PumpRun) _old_PumpRun = null; else changed_items++;
            if (String.IsNullOrEmpty(_old_SerialNumber) || _SerialNumber == _old_SerialNumber) _old_SerialNumber = String.Empty; else changed_items++;

            // Every call adds this object to, or removes it from, the device's changes, matching
            // the result of this check.
            if (changed_items > 0)
                device.AddChange(this);
            else
                device.RemoveChange(this);

            return changed_items>0;
        }

        /// <summary>
        /// Both names return the fixed string "PumpConfig".
        /// </summary>
        public String SettingUID { get { return "PumpConfig"; }}
        public String ElementName { get { return "PumpConfig"; } }
        #endregion

        #region Saving / Loading
        /// <summary>
        /// Writes the serialized form of this object raw into the writer, so the XmlWriter applies
        /// no escaping.
        /// </summary>
        public void Save(XmlWriter xml)
        {
            xml.WriteRaw(SerializeToString());
        }

        /// <summary>
        /// XmlSerializer fills public read/write properties through their setters, which record
        /// baselines against the constructor's zero values. ClearChanges afterwards removes them,
        /// so a loaded setting is not reported as edited.
        /// </summary>
        public static PumpConfig LoadMessage(string content, ComplianceInterfaces.IDevice device)
        {
            using (TextReader reader = new StringReader(content))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(PumpConfig));
                PumpConfig msg = (PumpConfig)serializer.Deserialize(reader);
                msg.ClearChanges();
                return msg;
            }
        }
        #endregion
    }
}
