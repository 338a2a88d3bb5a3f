/*
 * Holds calibration and bump-test expiry settings in a 7-byte message (command 0xB). The message
 * contains two UInt16 day counts, two one-byte warning values, and a flag byte whose bits 0x01 and
 * 0x02 stand for the two inhibit-use settings. A day count of 0 on the wire means that expiry is
 * disabled: the enable flags are derived from it on read, and 0 is written on send when disabled.
 * Each of the eight properties keeps its first differing earlier value in a nullable `_old_`
 * field. HasSettingChanged discards reverted ones and updates the device's change list, and
 * OldValue/NewValue show the pending pairs as localized text. ProcessResponse, LoadMessage and
 * CreateDefault finish with ClearChanges to set a new baseline.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace CommonComms
{
    using ComplianceDebug;
    using ComplianceInterfaces;
    using System.Xml.Serialization;

    public class ExpiryConfig : SendableCommsMessage, ComplianceInterfaces.ISettingChanged, ComplianceInterfaces.ISaveableSetting
    {
        /// <summary>
        /// Each setting has a backing field paired with an `_old_` field. A null `_old_` means no
        /// pending edit; otherwise it holds the value from before the first change.
        /// </summary>
        private bool? _old_EnableCalExpiry = null;
        private bool _EnableCalExpiry;
        private bool? _old_EnableBumpExpiry = null;
        private bool _EnableBumpExpiry;
        private UInt16? _old_CalExpiryDays = null;
        private UInt16 _CalExpiryDays;
        private UInt16? _old_BumpExpiryDays = null;
        private UInt16 _BumpExpiryDays;
        private byte? _old_CalExpiryWarning = null;
        private byte _CalExpiryWarning;
        private byte? _old_BumpExpiryWarning = null;
        private byte _BumpExpiryWarning;
        private bool? _old_CalExpiryInhibitUse = null;
        private bool _CalExpiryInhibitUse;
        private bool? _old_BumpExpiryInhibitUse = null;
        private bool _BumpExpiryInhibitUse;

        public ExpiryConfig()
        {
            // The payload layout is: offset 0 cal days, 2 bump days, 4 cal warning, 5 bump
            // warning, 6 inhibit flags. ProcessResponse and GetBytes must keep this order.
            Command = 0xB;
            Length = 7;
        }

        public void ClearChanges()
        {
            _old_BumpExpiryDays = null;
            _old_BumpExpiryInhibitUse = null;
            _old_BumpExpiryWarning = null;
            _old_CalExpiryDays = null;
            _old_CalExpiryInhibitUse = null;
            _old_CalExpiryWarning = null;
            _old_EnableBumpExpiry = null;
            _old_EnableCalExpiry = null;
        }

        /// <summary>
        /// Defaults are a 365-day calibration expiry and a 30-day bump expiry, warnings of 10 and
        /// 1, and both expiries enabled with use inhibited. Fields are set directly and then
        /// cleared, so the defaults are the baseline.
        /// </summary>
        public void CreateDefault(IDevice device, object data)
        {
            _CalExpiryDays = 365;
            _BumpExpiryDays = 30;
            _CalExpiryWarning = 10;
            _BumpExpiryWarning = 1;
            _CalExpiryInhibitUse = true;
            _BumpExpiryInhibitUse = true;
            _EnableBumpExpiry = true;
            _EnableCalExpiry = true;
            this.ClearChanges();
        }

        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {
                // `o` walks the payload offsets in the same order GetBytes writes them.
                int o = 0;
                _CalExpiryDays = BitConverter.ToUInt16(Data, o);
                o += 2;
                _BumpExpiryDays = BitConverter.ToUInt16(Data, o);
                o += 2;
                _CalExpiryWarning = Data[o];
                o += 1;
                _BumpExpiryWarning = Data[o];
                o += 1;
                // Only bits 0x01 and 0x02 of the flag byte are read; any other bits are ignored.
                _CalExpiryInhibitUse = (Data[o] & 0x01) == 0x01;
                _BumpExpiryInhibitUse = (Data[o] & 0x02) == 0x02;
                // The enable flags come from nonzero day counts. A disabled count is replaced by
                // 365 or 30, so re-enabling has a value ready. For example, a cal count of 0 gives
                // EnableCalExpiry false and CalExpiryDays 365.
                _EnableCalExpiry = _CalExpiryDays > 0;
                _EnableBumpExpiry = _BumpExpiryDays > 0;
                if (!_EnableCalExpiry) _CalExpiryDays = 365;
                if (!_EnableBumpExpiry) _BumpExpiryDays = 30;
                // The fields were written directly, without the setters. ClearChanges also drops
                // any baseline left over from earlier edits.
                ClearChanges();
                Log.Debug($"Tapped ExpiryConfig");

                return true;
            }
            return false;
        }

        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            if (Sending && !SendRaw)
            {
                // The buffer is sized by Length, 7 bytes, and filled at the same offsets
                // ProcessResponse reads.
                Data = new byte[Length];
                int o = 0;
                // A disabled expiry is sent as 0 days, but the local day count is kept so it can
                // be restored if re-enabled.
                if (_EnableCalExpiry)
                    Array.Copy(BitConverter.GetBytes(CalExpiryDays), 0, Data, o, 2);
                else
                    Array.Copy(BitConverter.GetBytes((UInt16)0), 0, Data, o, 2);
                o += 2;

                if (_EnableBumpExpiry)
                    Array.Copy(BitConverter.GetBytes(BumpExpiryDays), 0, Data, o, 2);
                else
                    Array.Copy(BitConverter.GetBytes((UInt16)0), 0, Data, o, 2);
                o += 2;

                Data[o] = CalExpiryWarning;
                o++;
                Data[o] = BumpExpiryWarning;
                o++;
                // The flag byte is rebuilt from zero, so only the two inhibit bits can be set.
                Data[o] = 0x00;
                if (CalExpiryInhibitUse)
                    Data[o] |= 0x01;
                if (BumpExpiryInhibitUse)
                    Data[o] |= 0x02;

                return DoGetBytes(route, Data, no_pin);
            }
            return base.GetBytes(route, no_pin);
        }

        public bool EnableCalExpiry
        {
            get
            {
                return _EnableCalExpiry;
            }
            set
            {
                // The same first-change rule is used by every setter below: the earliest original
                // value is kept until HasSettingChanged or ClearChanges resets it.
                if (!_old_EnableCalExpiry.HasValue)
                {
                    if (_EnableCalExpiry != value)
                        _old_EnableCalExpiry = _EnableCalExpiry;
                }
                _EnableCalExpiry = value;
            }
        }

        public bool EnableBumpExpiry
        {
            get
            {
                return _EnableBumpExpiry;
            }
            set
            {
                if (!_old_EnableBumpExpiry.HasValue)
                {
                    if (_EnableBumpExpiry != value)
                        _old_EnableBumpExpiry = _EnableBumpExpiry;
                }
                _EnableBumpExpiry = value;
            }
        }

        public UInt16 CalExpiryDays
        {
            get
            {
                return _CalExpiryDays;
            }
            set
            {
                if (!_old_CalExpiryDays.HasValue)
                {
                    if (_CalExpiryDays != value)
                        _old_CalExpiryDays = _CalExpiryDays;
                }
                _CalExpiryDays = value;
            }
        }

        public UInt16 BumpExpiryDays
        {
            get
            {
                return _BumpExpiryDays;
            }
            set
            {
                if (!_old_BumpExpiryDays.HasValue)
                {
                    if (_BumpExpiryDays != value)
                        _old_BumpExpiryDays = _BumpExpiryDays;
                }
                _BumpExpiryDays = value;
            }
        }

        public byte CalExpiryWarning
        {
            get
            {
                return _CalExpiryWarning;
            }
            set
            {
                if (!_old_CalExpiryWarning.HasValue)
                {
                    if (_CalExpiryWarning != value)
                        _old_CalExpiryWarning = _CalExpiryWarning;
                }
                _CalExpiryWarning = value;
            }
        }

        public byte BumpExpiryWarning
        {
            get
            {
                return _BumpExpiryWarning;
            }
            set
            {
                if (!_old_BumpExpiryWarning.HasValue)
                {
                    if (_BumpExpiryWarning != value)
                        _old_BumpExpiryWarning = _BumpExpiryWarning;
                }
                _BumpExpiryWarning = value;
            }
        }

        public bool CalExpiryInhibitUse
        {
            get
            {
                return _CalExpiryInhibitUse;
            }
            set
            {
                if (!_old_CalExpiryInhibitUse.HasValue)
                {
                    if (_CalExpiryInhibitUse != value)
                        _old_CalExpiryInhibitUse = _CalExpiryInhibitUse;
                }
                _CalExpiryInhibitUse = value;
            }
        }

        public bool BumpExpiryInhibitUse
        {
            get
            {
                return _BumpExpiryInhibitUse;
            }
            set
            {
                if (!_old_BumpExpiryInhibitUse.HasValue)
                {
                    if (_BumpExpiryInhibitUse != value)
                        _old_BumpExpiryInhibitUse = _BumpExpiryInhibitUse;
                }
                _BumpExpiryInhibitUse = value;
            }
        }

        [XmlIgnore]
        public List<string> NewValue
        {
            get
            {
                List<string> ret = new List<string>();
                // For each expiry, an enable change outranks a days-only change. Lines come out in
                // this order: cal expiry, cal warning, cal lock, bump expiry, bump warning, bump
                // lock.
                if (_old_EnableCalExpiry != null)
                {
                    if (_EnableCalExpiry == true)
                        ret.Add(Language.ResX.AppResources.CalibrationExpiry + " " + _CalExpiryDays.ToString() + " " + Language.ResX.AppResources.days);
                    else
                        ret.Add(Language.ResX.AppResources.CalibrationExpiry + " " + Language.ResX.AppResources.disabled);
                }
                else if (_old_CalExpiryDays != null)
                {
                    ret.Add(Language.ResX.AppResources.CalibrationExpiry + " " + _CalExpiryDays.ToString() + " " + Language.ResX.AppResources.days);
                }
                if (_old_CalExpiryWarning != null)
                {
                    ret.Add(Language.ResX.AppResources.CalibrationWarning + " " + _CalExpiryWarning.ToString() + " " + Language.ResX.AppResources.days);
                }
                if (_old_CalExpiryInhibitUse != null)
                {
                    ret.Add(Language.ResX.AppResources.CalibrationExpireLock + " " + (_CalExpiryInhibitUse == true ? Language.ResX.AppResources.Yes : Language.ResX.AppResources.No));
                }
                if (_old_EnableBumpExpiry != null)
                {
                    if (_EnableBumpExpiry == true)
                        ret.Add(Language.ResX.AppResources.BumpExpiry + " " + _BumpExpiryDays.ToString() + " " + Language.ResX.AppResources.days);
                    else
                        ret.Add(Language.ResX.AppResources.BumpExpiry + " " + Language.ResX.AppResources.disabled);
                }
                else if (_old_BumpExpiryDays != null)
                {
                    ret.Add(Language.ResX.AppResources.BumpExpiry + " " + _BumpExpiryDays.ToString() + " " + Language.ResX.AppResources.days);
                }
                if (_old_BumpExpiryWarning != null)
                {
                    ret.Add(Language.ResX.AppResources.BumpWarning + " " + _BumpExpiryWarning.ToString() + " " + Language.ResX.AppResources.days);
                }
                if (_old_BumpExpiryInhibitUse != null)
                {
                    ret.Add(Language.ResX.AppResources.BumpExpireLock + " " + (_BumpExpiryInhibitUse == true ? Language.ResX.AppResources.Yes : Language.ResX.AppResources.No));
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
                // If the expiry was previously enabled, the old day count is used when it also
                // changed; otherwise the current count is used, since it was not edited. For
                // example, old enabled at 365 and now disabled gives "365 days" here.
                if (_old_EnableCalExpiry != null)
                {
                    if (_old_EnableCalExpiry == true)
                    {
                        if (_old_CalExpiryDays != null)
                            ret.Add(Language.ResX.AppResources.CalibrationExpiry + " " + _old_CalExpiryDays.Value.ToString() + " " + Language.ResX.AppResources.days);
                        else
                            ret.Add(Language.ResX.AppResources.CalibrationExpiry + " " + _CalExpiryDays.ToString() + " " + Language.ResX.AppResources.days);
                    }
                    else
                        ret.Add(Language.ResX.AppResources.CalibrationExpiry + " " + Language.ResX.AppResources.disabled);
                }
                else if (_old_CalExpiryDays != null)
                {
                    ret.Add(Language.ResX.AppResources.CalibrationExpiry + " " + _old_CalExpiryDays.Value.ToString() + " " + Language.ResX.AppResources.days);
                }
                if (_old_CalExpiryWarning != null)
                {
                    ret.Add(Language.ResX.AppResources.CalibrationWarning + " " + _old_CalExpiryWarning.Value.ToString() + " " + Language.ResX.AppResources.days);
                }
                if (_old_CalExpiryInhibitUse != null)
                {
                    ret.Add(Language.ResX.AppResources.CalibrationExpireLock + " " + (_old_CalExpiryInhibitUse.Value == true ? Language.ResX.AppResources.Yes : Language.ResX.AppResources.No));
                }
                if (_old_EnableBumpExpiry != null)
                {
                    if (_old_EnableBumpExpiry == true)
                    {
                        if (_old_BumpExpiryDays != null)
                            ret.Add(Language.ResX.AppResources.BumpExpiry + " " + _old_BumpExpiryDays.Value.ToString() + " " + Language.ResX.AppResources.days);
                        else
                            ret.Add(Language.ResX.AppResources.BumpExpiry + " " + _BumpExpiryDays.ToString() + " " + Language.ResX.AppResources.days);
                    }
                    else
                        ret.Add(Language.ResX.AppResources.BumpExpiry + " " + Language.ResX.AppResources.disabled);
                }
                else if (_old_BumpExpiryDays != null)
                {
                    ret.Add(Language.ResX.AppResources.BumpExpiry + " " + _old_BumpExpiryDays.Value.ToString() + " " + Language.ResX.AppResources.days);
                }
                if (_old_BumpExpiryWarning != null)
                {
                    ret.Add(Language.ResX.AppResources.BumpWarning + " " + _old_BumpExpiryWarning.Value.ToString() + " " + Language.ResX.AppResources.days);
                }
                if (_old_BumpExpiryInhibitUse != null)
                {
                    ret.Add(Language.ResX.AppResources.BumpExpireLock + " " + (_old_BumpExpiryInhibitUse.Value == true ? Language.ResX.AppResources.Yes : Language.ResX.AppResources.No));
                }
                return ret;
            }
        }

        /// <summary>
        /// All eight saved values are checked. Null compares equal through GetValueOrDefault, and
        /// reverted values are cleared, so only real differences are counted before the device's
        /// change list is updated.
        /// </summary>
        public bool HasSettingChanged(IDevice device)
        {
            int changed = 0;
            if (_old_EnableCalExpiry.GetValueOrDefault(_EnableCalExpiry) == _EnableCalExpiry)
                _old_EnableCalExpiry = null;
            else changed++;
            if (_old_EnableBumpExpiry.GetValueOrDefault(_EnableBumpExpiry) == _EnableBumpExpiry)
                _old_EnableBumpExpiry = null;
            else changed++;
            if (_old_BumpExpiryDays.GetValueOrDefault(_BumpExpiryDays) == _BumpExpiryDays)
                _old_BumpExpiryDays = null;
            else changed++;
            if (_old_BumpExpiryInhibitUse.GetValueOrDefault(_BumpExpiryInhibitUse) == _BumpExpiryInhibitUse)
                _old_BumpExpiryInhibitUse = null;
            else changed++;
            if (_old_BumpExpiryWarning.GetValueOrDefault(_BumpExpiryWarning) == _BumpExpiryWarning)
                _old_BumpExpiryWarning = null;
            else changed++;
            if (_old_CalExpiryDays.GetValueOrDefault(_CalExpiryDays) == _CalExpiryDays)
                _old_CalExpiryDays = null;
            else changed++;
            if (_old_CalExpiryInhibitUse.GetValueOrDefault(_CalExpiryInhibitUse) == _CalExpiryInhibitUse)
                _old_CalExpiryInhibitUse = null;
            else changed++;
            if (_old_CalExpiryWarning.GetValueOrDefault(_CalExpiryWarning) == _CalExpiryWarning)
                _old_CalExpiryWarning = null;
            else changed++;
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
                return "ExpiryConfig";
            }
        }


        public string ElementName
        {
            get
            {
                return "ExpiryConfig";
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
        public static ExpiryConfig LoadMessage(string content, IDevice device)
        {

            using (System.IO.TextReader reader = new System.IO.StringReader(content))
            {
                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(ExpiryConfig));
                var ret = (ExpiryConfig)serializer.Deserialize(reader);
                ret.ClearChanges();
                return ret;
            }
        }

    }
}
