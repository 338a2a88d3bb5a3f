/*
 * Carries a device's compliance-interval setting as a 4-byte message: it decodes the value from a
 * response and encodes it for sending. Each property setter saves the first differing earlier
 * value in a nullable `_old_` field. HasSettingChanged compares those saved values with the
 * current ones, discards any that were reverted, and adds or removes this object in the device's
 * change list. OldValue and NewValue turn the pending pairs into localized text in whole days.
 * ProcessResponse, LoadMessage and CreateDefault each end with ClearChanges, so the values just
 * loaded become the baseline.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace CommonComms
{
    using ComplianceDebug;
    using ComplianceInterfaces;
    using System.Xml.Serialization;

    public class ComplianceConfig : SendableCommsMessage, ISettingChanged, ISaveableSetting
    {
        /// <summary>
        /// A null value means no pending edit. Otherwise it holds the interval from before the
        /// first assignment that changed it.
        /// </summary>
        private uint? _old_Interval = null;
        private uint _Interval;
        private bool? _old_ComplianceIntervalEnable = null;
        private bool _ComplianceIntervalEnable;

        public ComplianceConfig()
        {
            // The payload is a single UInt32 holding the interval. The displays divide it by 86400
            // to get days, so it counts seconds.
            Command = 0x24;
            Length = 4;
        }

        public void ClearChanges()
        {
            _old_ComplianceIntervalEnable = null;
            _old_Interval = null;
        }

        public uint Interval
        {
            get
            {
                return _Interval;
            }
            set
            {
                // Only the first change is captured, so repeated edits keep the original baseline.
                // For example, 864000 → 432000 → 864000 leaves `_old_Interval` at 864000 until
                // HasSettingChanged sees the match and clears it.
                if (!_old_Interval.HasValue)
                {
                    if (_Interval != value)
                        _old_Interval = _Interval;
                }
                _Interval = value;
            }
        }

        public bool ComplianceIntervalEnable
        {
            get
            {
                return _ComplianceIntervalEnable;
            }
            set
            {
                if (!_old_ComplianceIntervalEnable.HasValue)
                {
                    if (_ComplianceIntervalEnable != value)
                        _old_ComplianceIntervalEnable = _ComplianceIntervalEnable;
                }
                _ComplianceIntervalEnable = value;
            }
        }

        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {
                // A wire value of 0 or 0xFFFFFFFF means disabled. The interval is then reset to
                // 864000 s (10 days), so there is a usable value if it is re-enabled.
                _Interval = BitConverter.ToUInt32(Data, 0);
                if (_Interval == 0 || _Interval == 0xFFFFFFFF)
                {
                    _ComplianceIntervalEnable = false;
                    _Interval = 86400 * 10;
                }
                else _ComplianceIntervalEnable = true;
                // The backing fields are written directly, without the setters. ClearChanges still
                // drops any baseline left from earlier edits.
                ClearChanges();
                Log.Debug($"Tapped ComplianceConfig");

                return true;
            }
            return false;
        }

        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            // When this object builds the message, disabled is encoded as 0, the value
            // ProcessResponse reads back as disabled. The local Interval is kept. Raw or
            // non-sending cases go to the base class.
            if (Sending && !SendRaw)
            {
                Data = new byte[Length];
                if (_ComplianceIntervalEnable)
                    Array.Copy(BitConverter.GetBytes(Interval), 0, Data, 0, 4);
                else
                    Array.Copy(BitConverter.GetBytes((UInt32)0), 0, Data, 0, 4);
                return DoGetBytes(route, Data, no_pin);
            }
            return base.GetBytes(route, no_pin);
        }

        [XmlIgnore]
        public List<string> NewValue
        {
            get
            {
                List<string> ret = new List<string>();
                // An enable/disable change outranks an interval-only change. Days use integer
                // division, so 1000000 s shows as 11 days.
                if (_old_ComplianceIntervalEnable != null)
                {
                    if (_ComplianceIntervalEnable == true)
                        ret.Add(Language.ResX.AppResources.ComplianceInterval + " " + (Interval / 86400).ToString() + " " + Language.ResX.AppResources.days);
                    else
                        ret.Add(Language.ResX.AppResources.ComplianceInterval + " " + Language.ResX.AppResources.disabled);
                }
                else if (_old_Interval != null)
                {
                    // An interval-only change to 0 is reported as disabled rather than 0 days.
                    if (Interval == 0)
                        ret.Add(Language.ResX.AppResources.ComplianceInterval + " " + Language.ResX.AppResources.disabled);
                    else
                        ret.Add(Language.ResX.AppResources.ComplianceInterval + " " + (_Interval / 86400).ToString() + " " + Language.ResX.AppResources.days);
                }
                return ret;
            }
        }

        [XmlIgnore]
        public List<string> OldValue
        {
            get
            {
                List<string> ret = new List<string>();
                // If the setting was previously enabled, the old interval is shown when it also
                // changed; otherwise the current interval is shown, since it is still the
                // original.
                if (_old_ComplianceIntervalEnable != null)
                {
                    if (_old_ComplianceIntervalEnable == true)
                    {
                        if (_old_Interval != null)
                            ret.Add(Language.ResX.AppResources.ComplianceInterval + " " + (_old_Interval.Value / 86400).ToString() + " " + Language.ResX.AppResources.days);
                        else
                            ret.Add(Language.ResX.AppResources.ComplianceInterval + " " + (_Interval / 86400).ToString() + " " + Language.ResX.AppResources.days);
                    }
                    else
                        ret.Add(Language.ResX.AppResources.ComplianceInterval + " " + Language.ResX.AppResources.disabled);
                }
                else if (_old_Interval != null)
                {
                    if (_old_Interval.Value == 0)
                        ret.Add(Language.ResX.AppResources.ComplianceInterval + " " + Language.ResX.AppResources.disabled);
                    else
                        ret.Add(Language.ResX.AppResources.ComplianceInterval + " " + (_old_Interval.Value / 86400).ToString() + " " + Language.ResX.AppResources.days);
                }
                return ret;
            }
        }

        /// <summary>
        /// Saved values that match the current value are cleared, so an edit that was undone is not
        /// reported. The device's change list is updated both ways, and the result is true if any
        /// pending edit remains.
        /// </summary>
        public bool HasSettingChanged(IDevice device)
        {
            int changed = 0;
            if (_old_ComplianceIntervalEnable != null)
            {
                if (_old_ComplianceIntervalEnable == _ComplianceIntervalEnable)
                    _old_ComplianceIntervalEnable = null;
                else changed++;
            }
            if (_old_Interval != null)
            {
                if (_old_Interval == _Interval)
                    _old_Interval = null;
                else changed++;
            }
            if (changed > 0)
                device.AddChange(this);
            else
                device.RemoveChange(this);
            return changed > 0;
        }

        public string SettingUID
        {
            get
            {
                return "ComplianceConfig";
            }
        }


        public string ElementName
        {
            get
            {
                return "ComplianceConfig";
            }
        }

        public void Save(System.Xml.XmlWriter xml)
        {
            // XmlWriter.WriteRaw inserts the serialized string as-is, without escaping it.
            xml.WriteRaw(SerializeToString());
        }

        /// <summary>
        /// XmlSerializer assigns through the public setters, which record `_old_` values against
        /// the constructor defaults. ClearChanges makes the loaded values the baseline.
        /// </summary>
        public static ComplianceConfig LoadMessage(string content, IDevice device)
        {

            using (System.IO.TextReader reader = new System.IO.StringReader(content))
            {
                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(ComplianceConfig));
                var ret = (ComplianceConfig)serializer.Deserialize(reader);
                ret.ClearChanges();
                return ret;
            }
        }

        /// <summary>
        /// The default is enabled with 864000 s, shown as 10 days. The fields are set directly and
        /// then cleared, so the defaults count as the baseline and not as edits.
        /// </summary>
        public void CreateDefault(IDevice device, object data)
        {
            _ComplianceIntervalEnable = true;
            _Interval = 864000;
            ClearChanges();
        }
    }
}
