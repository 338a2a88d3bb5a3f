/*
 * Holds four on/off device options that travel as bits of one byte, decoding them from a device
 * reply and encoding them when the message is sent back. Each public setter remembers the value
 * held before its first change, and that remembered value is what marks an option as pending.
 * HasSettingChanged drops options that were set back to their earlier value, then adds this object
 * to or removes it from the device's change list. OldValue and NewValue turn the pending options
 * into localized before-and-after lines. Reading a reply, loading defaults and loading from XML
 * all end by discarding the remembered values.
 */
using System.Collections.Generic;
using System.Text;
using Language.ResX;
using CommonComms;
using ComplianceInterfaces;
using System.Xml.Serialization;

namespace SST4.Comms
{
    public class FunctionSettings : SendableCommsMessage, ISettingChanged, ISaveableSetting
    {
        /// <summary>
        /// Each option pairs its current value with a nullable copy of its value before the first
        /// change; null means the option has no pending change.
        /// </summary>
        bool? _old_InertMode;
        bool _InertMode;

        bool? _old_MonitorAlwaysOn;
        bool _MonitorAlwaysOn;

        bool? _old_ZeroCalOnStart;
        bool _ZeroCalOnStart;

        bool? _oldSafeMode;
        bool _SafeMode;
    
        public FunctionSettings() : base()
        {
            Command = 0x31;
            // The request carries one byte, the same size as the flag byte that GetBytes writes
            // when sending.
            Length = 1; 
        }

        public override bool ProcessResponse()
        {
            // Only the first data byte is read, so the base check must pass and at least one byte
            // must be present.
            if (base.ProcessResponse() && (Length > 0))
            {
                // Bit 0 is MonitorAlwaysOn, bit 1 ZeroCalOnStart, bit 2 SafeMode and bit 3
                // InertMode; for example 0x0A turns on ZeroCalOnStart and InertMode and turns off
                // the other two.
                _MonitorAlwaysOn = ((Data[0] & 0x01) == 0x01);
                _ZeroCalOnStart = ((Data[0] & 0x02) == 0x02);
                _SafeMode = ((Data[0] & 0x04) == 0x04);
                _InertMode = ((Data[0] & 0x08) == 0x08);
                // Values just read from the device are its current state, so no remembered values
                // may survive to be reported as user changes.
                ClearChanges();
                return true;
            }
            return false;
        }

        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            // When sending new values, the payload is rebuilt from the current fields; raw sends
            // and reads fall through to the base encoding.
            if (Sending&&(!SendRaw))
            {
                Data = new byte[1];
                Length = 1;
                // This is the inverse of the decoding in ProcessResponse: MonitorAlwaysOn and
                // SafeMode on, the others off, gives 0x01 | 0x04 = 0x05.
                Data[0] = (byte) ((_MonitorAlwaysOn ? 0x01 : 0) | (_ZeroCalOnStart ? 0x02 : 0) | (_SafeMode ? 0x04 : 0) | (_InertMode ? 0x08 : 0));
                return DoGetBytes(route, Data,no_pin);
            }
            return base.GetBytes(route,no_pin);
        }

        public bool InertMode
        {
            get
            {
                return _InertMode;
            }
            set
            {
                // Only the value before the first real change is stored; later changes keep it, so
                // toggling on, off and on again still compares against the original.
                if (!_old_InertMode.HasValue)
                {
                    if (_InertMode != value)
                    {
                        _old_InertMode = _InertMode;
                    }
                }
                _InertMode = value;
            }
        }

        public bool MonitorAlwaysOn
        {
            get
            {
                return _MonitorAlwaysOn;
            }
            set
            {
                if (!_old_MonitorAlwaysOn.HasValue)
                {
                    if (_MonitorAlwaysOn != value)
                    {
                        _old_MonitorAlwaysOn = _MonitorAlwaysOn;
                    }
                }
                _MonitorAlwaysOn = value;
            }
        }

        public bool ZeroCalOnStart
        {
            get
            {
                return _ZeroCalOnStart;
            }
            set
            {
                if (!_old_ZeroCalOnStart.HasValue)
                {
                    if (_ZeroCalOnStart != value)
                    {
                        _old_ZeroCalOnStart = _ZeroCalOnStart;
                    }
                }
                _ZeroCalOnStart = value;
            }
        }

        public bool SafeMode
        {
            get
            {
                return _SafeMode;
            }
            set
            {
                if (!_oldSafeMode.HasValue)
                {
                    if (_SafeMode != value)
                    {
                        _oldSafeMode = _SafeMode;
                    }
                }
                _SafeMode = value;
            }
        }

        /// <summary>
        /// Lists only options with a remembered value, showing the current setting; an option set
        /// back to its original still appears here until HasSettingChanged clears it.
        /// </summary>
        [XmlIgnore]
        public List<string> NewValue
        {
            get
            {
                List<string> res = new List<string>();

                if (_oldSafeMode.HasValue)
                {
                    res.Add(AppResources.SafeMode + " " + (SafeMode ? AppResources.On : AppResources.Off));
                }

                if (_old_MonitorAlwaysOn.HasValue)
                {
                    res.Add(AppResources.MonitorAlwaysOn + " " + (MonitorAlwaysOn ? AppResources.Yes : AppResources.No));
                }
                if (_old_ZeroCalOnStart.HasValue)
                {
                    res.Add(AppResources.ZeroCalOnStart + " " + (ZeroCalOnStart ? AppResources.Yes : AppResources.No));
                }
                if (_old_InertMode.HasValue)
                {
                    res.Add(AppResources.PumpInertMode + " " + (InertMode ? AppResources.On : AppResources.Off));
                }
                return res;
            }
        }

        /// <summary>
        /// Same options and order as NewValue, but shows the remembered earlier values, so the two
        /// lists line up entry for entry.
        /// </summary>
        [XmlIgnore]
        public List<string> OldValue
        {
            get
            {
                List<string> res = new List<string>();

                if (_oldSafeMode.HasValue)
                {
                    res.Add(AppResources.SafeMode + " " + (_oldSafeMode.Value ? AppResources.On : AppResources.Off));
                }


                if (_old_MonitorAlwaysOn.HasValue)
                {
                    res.Add(AppResources.MonitorAlwaysOn + " " + (_old_MonitorAlwaysOn.Value ? AppResources.Yes : AppResources.No));
                }
                if (_old_ZeroCalOnStart.HasValue)
                {
                    res.Add(AppResources.ZeroCalOnStart + " " + (_old_ZeroCalOnStart.Value ? AppResources.Yes : AppResources.No));
                }
                if (_old_InertMode.HasValue)
                {
                    res.Add(AppResources.PumpInertMode + " " + (_old_InertMode.Value ? AppResources.On : AppResources.Off));
                }
                return res;
            }
        }

        public string SettingUID
        {
            get
            {
                return "FunctionSettings";
            }
        }

        public string ElementName
        {
            get
            {
                return "FunctionSettings";
            }
        }

        /// <summary>
        /// Forgets all remembered values, so every option reads as unchanged until a setter changes
        /// it again.
        /// </summary>
        public void ClearChanges()
        {
            _old_MonitorAlwaysOn = null;
            _old_ZeroCalOnStart = null;
            _oldSafeMode = null;
            _old_InertMode = null;
        }

        /// <summary>
        /// Sets the fields directly rather than through the setters, and then clears changes, so
        /// defaults are never reported as pending.
        /// </summary>
        public void CreateDefault(IDevice device,object data)
        {
            _MonitorAlwaysOn = false;
            _ZeroCalOnStart = true;

            _SafeMode = false;
            _InertMode = false;
            ClearChanges();
        }

        /// <summary>
        /// Counts options whose remembered value differs from the current one, clearing any that
        /// match, and keeps the device's change list in step with the result.
        /// </summary>
        public bool HasSettingChanged(IDevice device)
        {
            int changes = 0;
            // With nothing remembered, GetValueOrDefault returns the current value, so the
            // comparison is equal; it is also equal when an option was changed and then set back,
            // and in both cases the remembered value is dropped.
            if (_oldSafeMode.GetValueOrDefault(_SafeMode) == _SafeMode)
            {
                _oldSafeMode = null;
            }
            else
            {
                changes++;
            }
            if (_old_InertMode.GetValueOrDefault(_InertMode) == _InertMode)
            {
                _old_InertMode = null;
            }
            else
            {
                changes++;
            }
            if (_old_MonitorAlwaysOn.GetValueOrDefault(_MonitorAlwaysOn) == _MonitorAlwaysOn)
            {
                _old_MonitorAlwaysOn = null;
            }
            else
            {
                changes++;
            }
            if (_old_ZeroCalOnStart.GetValueOrDefault(_ZeroCalOnStart) == _ZeroCalOnStart)
            {
                _old_ZeroCalOnStart = null;
            }
            else
            {
                changes++;
            }           
            // AddChange and RemoveChange run on every call, so the device's list tracks the latest
            // result rather than only transitions.
            if (changes > 0)
            {
                device.AddChange(this);
            }
            else
            {
                device.RemoveChange(this);
            }
            return(changes > 0);
        }

        public void Save(System.Xml.XmlWriter xml)
        {
            // The serialized text is written unescaped, as raw XML inside the writer's current
            // element.
            xml.WriteRaw(SerializeToString());
        }

        /// <summary>
        /// Builds a new instance from XML text produced by Save.
        /// </summary>
        public static FunctionSettings LoadMessage(string content,IDevice device)
        {
            using (System.IO.TextReader reader = new System.IO.StringReader(content))
            {
                XmlSerializer x = new XmlSerializer(typeof(FunctionSettings));
                // Deserialization assigns through the public setters, which record the default
                // values as earlier ones whenever a loaded option differs from them.
                FunctionSettings new_message = (FunctionSettings)x.Deserialize(reader);
                // Those values were recorded by deserialization, not by a user, so they are
                // dropped.
                new_message.ClearChanges();
                return new_message;
            }
        }
    }
}
