/*
 * Carries the device's selected language as a one-byte comms message with command 0x32, sending
 * the language as its only data byte and reading it back from the first byte of the response. The
 * property setter keeps the value that was there before the first change, so the change-tracking
 * members can report old and new language names. HasSettingChanged compares that kept value with
 * the current one and adds or removes this object in the device's change list. Saving writes the
 * output of SerializeToString raw, and loading deserializes and then clears the pending change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using CommonComms;
using ComplianceInterfaces;

namespace SST4.Comms
{
    public class UserSettings : SendableCommsMessage, ISettingChanged, ISaveableSetting
    {
        public UserSettings()
        {
            Command = 0x32;
            this.Length = 1;
        }

        public override bool ProcessResponse()
        {
            bool rc = base.ProcessResponse();

            if (rc && Length > 0)
            {// Exactly the same as we send it
                // The response echoes the sent byte, so the device now holds this language and
                // there is no pending change left.
                _Language = Data[0];
                ClearChanges();
                return true;
            }

            return false;
        }
        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            // The payload is rebuilt from the current language only for an outgoing message that
            // is not raw; the byte cast keeps just the low 8 bits.
            if (Sending && !SendRaw)
            {
                Data = new byte[1];
                Length = 1;
                Data[0] = (byte)_Language;
                return DoGetBytes(route, Data, no_pin);
            }

            return base.GetBytes(route, no_pin);
        }

        /// <summary>
        /// Null means no pending change; otherwise it holds the language in place before the first
        /// edit.
        /// </summary>
        private int? _old_Language = null;
        private int _Language;
        public int SelectedLanguage
        {
            get { return _Language; }
            set
            {
                // Only the first differing value is kept: setting 0, then 2, then 3 leaves 0 here,
                // so OldValue shows 0 and NewValue shows 3.
                if (_old_Language == null && _Language != value)
                    _old_Language = _Language;

                _Language = value;
            }
        }

        public string LanguageToString(int language)
        {
            switch (language)
            {
                // Any unlisted number, such as 9, is shown as English, the same as 0.
                default:
                case 0: return Language.ResX.AppResources.English;
                case 1: return Language.ResX.AppResources.Spanish;
                case 2: return Language.ResX.AppResources.French;
                case 3: return Language.ResX.AppResources.Portuguese;
                case 4: return Language.ResX.AppResources.Dutch;
                case 5: return Language.ResX.AppResources.German;
            }
        }
        public string SelectedLanguageAsString { get { return LanguageToString(_Language); } }



        [XmlIgnore]
        public List<string> NewValue
        {
            get
            {
                var res = new List<string>();
                // With no pending change the list comes back empty.
                if (_old_Language != null)
                    res.Add($"{Language.ResX.AppResources.Language} {LanguageToString(_Language)}");
                return res;
            }
        }
        [XmlIgnore]
        public List<string> OldValue
        {
            get
            {
                var res = new List<string>();
                if (_old_Language != null)
                    res.Add($"{Language.ResX.AppResources.Language} {LanguageToString(_old_Language.Value)}");
                return res;
            }
        }

        #region ISaveableSetting

        public string SettingUID { get { return "UserSettings"; } }
        public string ElementName { get { return "UserSettings"; } }

        public void ClearChanges()
        {
            _old_Language = null;
        }

        public void CreateDefault(IDevice device, Object data)
        {
            _Language = 0;
            ClearChanges();
        }

        public bool HasSettingChanged(IDevice device)
        {
            int changes = 0;
            // With no kept value, ?? gives the current value, so nothing counts as changed; a
            // value set back to its original (old 1, current 1) also drops the kept value.
            if ((_old_Language ?? _Language) == _Language)
                _old_Language = null;
            else
                changes += 1;


            if (changes > 0)
                device.AddChange(this);
            else
                device.RemoveChange(this);

            return changes > 0;
        }

        public void Save(System.Xml.XmlWriter xml)
        {
            // Get any data that the instrument might have used
            xml.WriteRaw(SerializeToString());
        }

        public static UserSettings LoadMessage(string content, IDevice device)
        {
            using (TextReader reader = new StringReader(content))
            {
                XmlSerializer deserializer = new XmlSerializer(typeof(UserSettings));
                var ls = (UserSettings)deserializer.Deserialize(reader);

                // Last thing, clear changes
                ls.ClearChanges();
                return ls;
            }
        }
        #endregion


    }
}
