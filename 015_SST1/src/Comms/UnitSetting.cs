/*
 * Reads, edits, sends, saves and compares a six-byte unit configuration message (command 0x40).
 * Each property setter stores the value from before the first edit in a nullable shadow field.
 * NewValue and OldValue report only the fields whose shadow is set. HasSettingChanged drops
 * shadows whose edit has been undone, then registers or unregisters the setting with the device.
 * ProcessResponse, LoadMessage and CreateDefault fill values and then call ClearChanges, so
 * loading values never shows up as a pending edit. DoesMatch treats a differing DetectorMode as
 * incompatible.
 */
using ComplianceDebug;
using ComplianceInterfaces;
using CommonDevice;
using CommonComms;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using System.Xml;

namespace SST1.Comms
{
    public class UnitSetting : SendableCommsMessage, ISettingChanged, ISaveableSetting, ISettingComplianceMatch
    {
        #region Internal storage

        /// <summary>
        /// Presets command 0x40 and a six-byte payload, which matches the layout GetBytes writes
        /// and ProcessResponse reads.
        /// </summary>
        public UnitSetting()
        {
            Command = 0x40;
            Length = 6;
        }

#pragma warning disable CS0414 // Field is assigned but its value is never used
        /// <summary>
        /// A null shadow means there has been no edit since the last clear; otherwise it holds the
        /// value from before the first edit. The setter records only when the shadow is null and
        /// the value differs, so false then true then false leaves the shadow at false, and
        /// HasSettingChanged later drops it because it equals the current value.
        /// </summary>
        private bool? _old_EnableHibernation = null;
#pragma warning restore CS0414 // Field is assigned but its value is never used
        private bool _EnableHibernation;
        public bool EnableHibernation 
        { get { return _EnableHibernation; } set { if (_old_EnableHibernation == null && _EnableHibernation != value) _old_EnableHibernation = _EnableHibernation; _EnableHibernation = value;  } }

#pragma warning disable CS0414 // Field is assigned but its value is never used
        private bool? _old_DetectorMode = null;
#pragma warning restore CS0414 // Field is assigned but its value is never used
        private bool _DetectorMode;
        public bool DetectorMode 
        { get { return _DetectorMode; } set { if (_old_DetectorMode == null && _DetectorMode != value) _old_DetectorMode = _DetectorMode; _DetectorMode = value; } }

#pragma warning disable CS0414 // Field is assigned but its value is never used
        private bool? _old_ShowClock = null;
#pragma warning restore CS0414 // Field is assigned but its value is never used
        private bool _ShowClock;
        public bool ShowClock
        { get { return _ShowClock; } set { if (_old_ShowClock == null && _ShowClock != value) _old_ShowClock = _ShowClock; _ShowClock = value; } }

#pragma warning disable CS0414 // Field is assigned but its value is never used
        private bool? _old_GreenCompliance = null;
#pragma warning restore CS0414 // Field is assigned but its value is never used
        private bool _GreenCompliance;
        public bool GreenCompliance
        { get { return _GreenCompliance; } set { if (_old_GreenCompliance == null && _GreenCompliance != value) _old_GreenCompliance = _GreenCompliance; _GreenCompliance = value; } }


#pragma warning disable CS0414 // Field is assigned but its value is never used
        /// <summary>
        /// Follows the same shadow scheme with an int, so edits from 1 to 5 to 7 keep the shadow at
        /// 1.
        /// </summary>
        private int? _old_SelfTestInterval = null;
#pragma warning restore CS0414 // Field is assigned but its value is never used
        private int _SelfTestInterval;
        public int SelfTestInterval
        { get { return _SelfTestInterval; } set { if (_old_SelfTestInterval == null && _SelfTestInterval != value) _old_SelfTestInterval = _SelfTestInterval; _SelfTestInterval = value; } }

#pragma warning disable CS0414 // Field is assigned but its value is never used
        private bool? _old_UseRTC = null;
#pragma warning restore CS0414 // Field is assigned but its value is never used
        private bool _UseRTC;
        public bool UseRTC
        { get { return _UseRTC; } set { if (_old_UseRTC == null && _UseRTC != value) _old_UseRTC = _UseRTC; _UseRTC = value; } }
        #endregion
        #region ISettingChanged Compliance
        /// <summary>
        /// Builds one localized line per field with a pending shadow: a label followed by the
        /// current value. DetectorMode is shown as detector or monitor mode text rather than as a
        /// bool. The field order matches OldValue, so entries pair up by index.
        /// </summary>
        public List<string> NewValue
        {
            get 
            { 
                List<string> ret = new List<string>();
                if (_old_DetectorMode != null)
                    ret.Add(Language.ResX.AppResources.Realtimereading + " " + (_DetectorMode ?  Language.ResX.AppResources.DetectorMode : Language.ResX.AppResources.MonitorMode));

                if (_old_EnableHibernation != null)
                    ret.Add(Language.ResX.AppResources.EnableHibernation + " " + _EnableHibernation.ToString());

                if (_old_ShowClock != null)
                    ret.Add(Language.ResX.AppResources.Showclock + " " + _ShowClock.ToString());

                if (_old_GreenCompliance != null)
                    ret.Add(Language.ResX.AppResources.Greencompliance + " " + _GreenCompliance.ToString());

                if (_old_SelfTestInterval != null)
                    ret.Add(Language.ResX.AppResources.SelfTestInterval + " " + _SelfTestInterval.ToString());

                return ret;
            }
        }

        /// <summary>
        /// Mirrors NewValue, but reads each shadow's stored value, giving the value from before
        /// editing.
        /// </summary>
        public List<string> OldValue
        {
            get
            {
                List<string> ret = new List<string>();

                if (_old_DetectorMode != null)
                    ret.Add(Language.ResX.AppResources.Realtimereading + " " + (_old_DetectorMode.Value ? Language.ResX.AppResources.DetectorMode : Language.ResX.AppResources.MonitorMode));

                if (_old_EnableHibernation != null)
                    ret.Add(Language.ResX.AppResources.EnableHibernation + " " + _old_EnableHibernation.Value.ToString());

                if (_old_ShowClock != null)
                    ret.Add(Language.ResX.AppResources.Showclock + " " + _old_ShowClock.Value.ToString());

                if (_old_GreenCompliance != null)
                    ret.Add(Language.ResX.AppResources.Greencompliance + " " + _old_GreenCompliance.Value.ToString());

                if (_old_SelfTestInterval != null)
                    ret.Add(Language.ResX.AppResources.SelfTestInterval + " " + _old_SelfTestInterval.Value.ToString());

                return ret;
            }
        }

        /// <summary>
        /// SettingUID and ElementName both return the same fixed string.
        /// </summary>
        public string SettingUID { get => "UnitSetting"; }

        public string ElementName { get => "UnitSetting"; }

        /// <summary>
        /// Decodes the payload only after the base check succeeds. Bytes 0 to 3 and 5 are flags
        /// that are true only when exactly 0x01, and byte 4 is the interval from 0 to 255. It
        /// writes the backing fields directly and then clears the shadows, so a device read leaves
        /// no pending changes. On failure it returns false and leaves the fields untouched.
        /// </summary>
        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {
                _DetectorMode = (Data[0] == 0x01);
                _EnableHibernation = (Data[1] == 0x01);
                _ShowClock = (Data[2] == 0x01);
                _GreenCompliance = (Data[3] == 0x01);
                _SelfTestInterval = Data[4];
                _UseRTC = (Data[5] == 0x01);
                ClearChanges();
                Log.Debug("Tapped UnitSetting");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Rebuilds Data from the current field values only when this message is Sending and not
        /// SendRaw; otherwise it defers to the base encoding.
        /// </summary>
        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            // if this is a message, sending us data, and the data has been set, convert to bytes, otherwise not
            if (Sending && !SendRaw)
            {
                #region Length check
                Length = 6;
                Data = new byte[Length];
                Data[0] = (byte)(_DetectorMode ? 0x01 : 0x00);
                Data[1] = (byte)(_EnableHibernation ? 0x01 : 0x00);
                Data[2] = (byte)(_ShowClock ? 0x01 : 0x00);
                Data[3] = (byte)(_GreenCompliance ? 0x01 : 0x00);
                // The cast keeps only the low 8 bits, so an interval of 300 is sent as 44.
                Data[4] = (byte)_SelfTestInterval;
                Data[5] = (byte)(_UseRTC ? 0x01 : 0x00);
                #endregion
                return DoGetBytes(route, Data, no_pin);
            }
            return base.GetBytes(route, no_pin);
        }

        /// <summary>
        /// For each reported field, a shadow equal to the current value is dropped because the edit
        /// was undone; otherwise it is counted. Example: ShowClock edited from false to true gives
        /// a count of 1, calls AddChange and returns true. Setting it back to false clears the
        /// shadow, calls RemoveChange and returns false.
        /// </summary>
        public bool HasSettingChanged(IDevice device)
        {
            int num_changed = 0;

            if (_old_DetectorMode != null)
                if (_old_DetectorMode.Value == _DetectorMode)
                    _old_DetectorMode = null;
                else
                    num_changed++;

            if (_old_EnableHibernation != null)
                if (_old_EnableHibernation.Value == _EnableHibernation)
                    _old_EnableHibernation = null;
                else
                    num_changed++;

            if (_old_ShowClock != null)
                if (_old_ShowClock.Value == _ShowClock)
                    _old_ShowClock = null;
                else
                    num_changed++;

            if (_old_GreenCompliance != null)
                if (_old_GreenCompliance.Value == _GreenCompliance)
                    _old_GreenCompliance = null;
                else
                    num_changed++;

            if (_old_SelfTestInterval != null)
                if (_old_SelfTestInterval.Value == _SelfTestInterval)
                    _old_SelfTestInterval = null;
                else
                    num_changed++;

            if (num_changed > 0)
                device.AddChange(this);
            else
                device.RemoveChange(this);

            return num_changed > 0;
        }

        /// <summary>
        /// Resets every shadow, including _old_UseRTC, so the current values become the new
        /// baseline.
        /// </summary>
        public void ClearChanges()
        {
            _old_DetectorMode = null;
            _old_EnableHibernation = null;
            _old_ShowClock = null;
            _old_GreenCompliance = null;
            _old_SelfTestInterval = null;
            _old_UseRTC = null;
        }

        /// <summary>
        /// Writes the string from SerializeToString straight into the writer; WriteRaw applies no
        /// escaping, so that string must already be well-formed XML.
        /// </summary>
        public void Save(XmlWriter xml)
        {
            xml.WriteRaw(this.SerializeToString());
        }

        /// <summary>
        /// XmlSerializer fills the object through its public setters, which records shadows, so
        /// ClearChanges runs afterwards to give a fresh object with no pending edits.
        /// </summary>
        public static UnitSetting LoadMessage(string content, IDevice device)
        {
            using (TextReader reader = new StringReader(content))
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(UnitSetting));
                UnitSetting msg = (UnitSetting)xmlSerializer.Deserialize(reader);

                msg.ClearChanges();
                return msg;
            }
        }

        /// <summary>
        /// Sets the defaults of detector mode on, interval 1 and RTC on, with the other flags off.
        /// It writes them through the fields and then clears the shadows, so the defaults are not
        /// reported as edits.
        /// </summary>
        public void CreateDefault(IDevice device, object data)
        {
            _DetectorMode = true;
            _EnableHibernation = false;
            _ShowClock = false;
            _GreenCompliance = false;
            _SelfTestInterval = 1;

            _UseRTC = true;

            ClearChanges();
        }

        /// <summary>
        /// Starts as SAME and resolvable, and a reference of another type returns that unchanged.
        /// Only a DetectorMode difference produces INCOMPATIBLE with CanResolve false; the other
        /// fields do not affect the result.
        /// </summary>
        public ComplianceMatchResponse DoesMatch(ISettingComplianceMatch reference_setting)
        {
            ComplianceMatchResponse ret = new ComplianceMatchResponse { CanResolve = true, Response = ComplianceMatchResponse.CompatibilityResult.SAME};

            if (!(reference_setting is UnitSetting))
                return ret;

            if ((reference_setting as UnitSetting).DetectorMode != DetectorMode)
            {
                Log.Debug("Unit Settings have mismatched DetectorMode - no copy allowed!");
                ret.CanResolve = false;
                ret.Response = ComplianceMatchResponse.CompatibilityResult.INCOMPATIBLE;
                return ret;
            }

            return ret;
        }

        public void CopySetting(ISettingComplianceMatch reference_setting)
        {
            // no settings to copy
        }

        #endregion
    }
}
