/*
 * Base class for messages whose payload is one fixed-width text setting, with edit tracking.
 * Setting keeps the text padded to MaxLength and rewrites Data each time it is set. ChangeSetting
 * records the value before the first edit, and HasSettingChanged compares it with the current one
 * and registers the message with the device. ProcessResponse loads the received text and clears
 * the record.
 */
using ComplianceDebug;
using ComplianceInterfaces;
using System;
using System.Collections.Generic;

namespace CommonComms
{
    public abstract class StringResponseMessage : SendableCommsMessage,ISettingChanged
    {
        public abstract string SettingUID
        {
            get;
        }


        public int MaxLength { get; set; }

        public StringResponseMessage()
        {
            MaxLength = 32;
            Sending = false;
        }

        public void ClearChanges()
        {
            _oldSetting = null;
        }

        public override string ResponseAsString
        {
            get
            {
                return base.ResponseAsString + Environment.NewLine + Setting;
            }
        }

        public string Setting
        {
            get { return string.IsNullOrEmpty(_setting) ? "" : _setting.Trim(); }
            set
            {
                // With MaxLength 16, "AB12" is kept as "AB12" plus 12 spaces, and Data becomes
                // "AB12" plus 12 NUL bytes. Longer text is cut to 16, and an empty or null value
                // clears Data.
                _setting = string.IsNullOrEmpty(value) ? "".PadRight(MaxLength) : value.PadRight(MaxLength).Substring(0, MaxLength);

                if (string.IsNullOrEmpty(value))
                    Data = null;
                else
                    Data = _setting.GetBytes(MaxLength);
            }
        }

        public virtual void ChangeSetting(string v)
        {
            if (_oldSetting == null)
            {
                // Later edits keep this first snapshot until ClearChanges, so the comparison is
                // against the value before editing began.
                _oldSetting = Setting;
            }
            Setting = v;
        }

        public virtual List<string> NewValue
        {
            get
            {
                List<string> result = new List<string>();
                if (_oldSetting != null)
                {
                    result.Add(SettingUID + " " + Setting);
                }
                return result;
            }
        }
        public virtual List<string> OldValue
        {
            get
            {
                List<string> result = new List<string>();
                if (_oldSetting != null)
                {
                    result.Add(SettingUID + " " + _oldSetting);
                }
                return result;
            }
        }

        public virtual bool HasSettingChanged(IDevice device)
        {
            int chgs = 0;
            if (_oldSetting != null)
            {
                // Editing back to the original drops the snapshot, so the message is removed from
                // the device's changes.
                if (_oldSetting == Setting)
                {
                    _oldSetting = null;
                }
                else
                   chgs++;                   
            }
            if (chgs > 0)
            {
                device.AddChange(this);
            }
            else
            {
                device.RemoveChange(this);
            }

            return chgs > 0;
            }

        string _setting;
        string _oldSetting;

        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {
                // Assigning Setting also rewrites Data in padded form.
                Setting = StringExtensions.ByteToString(Data, 0, Data == null ? 0 : Data.Length);
                ClearChanges();
                return true;
            }

            return false;
        }

    }
}
