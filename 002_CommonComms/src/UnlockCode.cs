/*
 * Holds a device's unlock setting (an enable flag plus a 32-bit code) and tracks edits to it. The
 * property setters record the first differing original value. HasSettingChanged discards originals
 * that match the current value and adds this object to, or removes it from, the device's change
 * list. NewValue and OldValue describe the recorded edits as display text. ProcessResponse decodes
 * a received 5-byte payload, GetBytes encodes one when sending, and Save and LoadMessage
 * round-trip the setting through XML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using ComplianceDebug;
using ComplianceInterfaces;
using Language.ResX;

namespace CommonComms
{
    public class UnlockCode : SendableCommsMessage, ISettingChanged, ISaveableSetting
    {
        private bool? _old_Enable = null; 
        private bool _Enable;
        private uint? _old_Code = null; 
        private uint _Code;

        public UnlockCode()
        {
            Command = 22;
            Length = 5;
        }

        /// <summary>
        /// Both setters save the original only on the first differing assignment and keep it across
        /// later sets, so Code going 12345, 1, 12345 leaves _old_Code at 12345, equal to the value,
        /// which HasSettingChanged then clears.
        /// </summary>
        public bool Enable { get { return _Enable; } set { if (_old_Enable == null && _Enable != value) { _old_Enable = _Enable; } _Enable = value; } }
        public uint Code { get { return _Code; } set { if (_old_Code == null && _Code != value) { _old_Code = _Code; } _Code = value; } }

        public string SettingUID
        {
            get { return "UnlockCode"; }
        }
        #region ISettingChanged implementation

        [XmlIgnore]
        public List<string> NewValue
        {
            get
            {
                var res = new List<string>();
                // Only fields with a recorded original appear, so the list is empty after
                // ClearChanges or after a check that found no change.
                if (_old_Enable.HasValue)
                {
                    res.Add(AppResources.ScanProtected + " " + (_Enable ? AppResources.Yes : AppResources.No));
                }
                if (_old_Code.HasValue)
                {
                    res.Add(AppResources.Password + " " + _Code.ToString());
                }
                return res;
            }
        }

        [XmlIgnore]
        public List<string> OldValue
        {
            get
            {
                var res = new List<string>();
                if (_old_Enable.HasValue)
                {
                    res.Add(AppResources.ScanProtected + " " + (_old_Enable.Value ? AppResources.Yes : AppResources.No));
                }
                if (_old_Code.HasValue)
                {
                    res.Add(AppResources.Password + " " + _old_Code.Value.ToString());
                }
                return res;
            }
        }
        #endregion

        #region ISettingDefault Implementation
        public string ElementName
        {
            get { return "UnlockCode"; }
        }

        public void ClearChanges()
        {
            _old_Code = null;
            _old_Enable = null;
        }

        public void CreateDefault(IDevice device, object data)
        {
            // Fields are written directly, bypassing the setters, so applying defaults records no
            // change.
            _Code = 12345;
            _Enable = false;
        }
        #endregion

        // Used to say whether the settings had changed or not
        // The device keeps a list of outstanding changes.
        public bool HasSettingChanged(IDevice device)
        {
            int change = 0;

            // If old and new setting are the same remove the old setting
            if (_old_Code.GetValueOrDefault(_Code) == _Code)
            {
                _old_Code = null;
            }
            else
            {
                ++change;
            }

            // If old and new setting are the same remove the old setting
            if (_old_Enable.GetValueOrDefault(_Enable) == _Enable)
            {
                _old_Enable = null;
            }
            else
            {
                ++change;
            }

            if (change > 0)
            {
                device.AddChange(this);
            }
            else
            {
                device.RemoveChange(this);
            }

            // Return true if there was an outstanding change
            return change > 0;
        }

        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {
                // Bit 0 of byte 0 gives the flag and bytes 1 to 4 give the code in BitConverter's
                // machine byte order, mirroring GetBytes; fields are set directly, so a received
                // value is not recorded as an edit.
                _Enable = (Data[0] & 1) == 1;
                _Code = BitConverter.ToUInt32(Data, 1);
                return true;
            }
            return false;
        }

        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            if (Sending && !SendRaw)
            {
                Data = new byte[5];
                Data[0] = _Enable ? (byte)1 : (byte)0;
                // With Enable true and Code 12345 on a little-endian machine, the payload is 01 39
                // 30 00 00.
                Array.Copy(BitConverter.GetBytes(_Code), 0, Data, 1, 4);
                return DoGetBytes(route, Data, no_pin);
            }
            return base.GetBytes(route, no_pin);
        }

        #region ISaveableSetting Implementation

        public void Save(XmlWriter xml)
        {
            xml.WriteRaw(this.SerializeToString());
        }

        public static UnlockCode LoadMessage(string content, IDevice device)
        {
            using (TextReader rdr = new StringReader(content))
            {
                XmlSerializer serialiser = new XmlSerializer(typeof(UnlockCode));
                // Deserializing runs the setters against a fresh object whose code is 0, which
                // would record 0 as the original, so changes are cleared before returning.
                UnlockCode setting = (UnlockCode)serialiser.Deserialize(rdr);
                setting.ClearChanges();
                return setting;
            }
        }
        #endregion
    }
}
