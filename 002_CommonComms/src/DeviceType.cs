/*
 * Reads and writes a 2-byte device-type word (command 7): the low byte selects a device family and
 * the high byte is the model number. Model is change-tracked like the other settings. Its setter
 * keeps the first differing earlier value, HasSettingChanged adds or removes this object in the
 * device's change list, and OldValue/NewValue show model labels looked up in Options. Before
 * sending, GetBytes rebuilds Device from its unchanged low byte and the current Model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CommonComms
{
    using ComplianceDebug;
    using ComplianceInterfaces;
    using System.Xml.Serialization;
    public class DeviceType : SendableCommsMessage, IAlsoEnforcerMessage, ComplianceInterfaces.ISettingChanged
    {
        public DeviceType()
        {
            Command = 0x7;
            Length = 2;
        }

        public UInt16 Device { get; set; }
        private UInt16? _old_Model = null;
        private UInt16 _model;

        /// <summary>
        /// Only the first differing assignment saves `_old_Model`, so later edits keep the original
        /// as the baseline.
        /// </summary>
        public UInt16 Model { get { return _model; } set { if (!_old_Model.HasValue) { if (_model != value) _old_Model = _model; } _model = value; } }

        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {
                Device = BitConverter.ToUInt16(Data, 0);
                // Model is assigned through its setter, which can record a change. ClearChanges
                // right after stops the decoded value from looking like a user edit.
                Model = (UInt16)(Device >> 8);
                Log.Debug($"Tapped device: {Device:X4}");
                ClearChanges();
                return true;
            }
            return false;
        }

        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            // On the USB route this method sends without a pin, whatever the caller passed.
            if (route == CommsChannel.USB) no_pin = true;
            if (Sending && !SendRaw)
            {
                // Keeps the family byte and replaces the high byte. For example, Device 0x0305
                // with Model 7 becomes 0x0705.
                Device &= 0xFF;
                Device |= (UInt16)(Model << 8);
                Data = new byte[2];
                Array.Copy(BitConverter.GetBytes(Device), Data, 2);
                return DoGetBytes(route, Data, no_pin);
            }
            return base.GetBytes(route, no_pin);
        }

        public void ClearChanges()
        {
            _old_Model = null;
        }

        public override string ResponseAsString
        {
            get
            {
                string ser = "";
                // The family comes from the low byte. For example, 0x0305 gives "SST4-3"; an
                // unrecognized family shows the whole word in hex.
                switch (Device & 0xFF)
                {
                    case 5:
                        ser = $"SST4-{Device >> 8}";
                        break;
                    case 4:
                        ser = $"SST1-{Device >> 8}";
                        break;
                    case 2:
                        ser = $"PDM+PRO";
                        break;
                    case 0x80:
                        ser = $"Enforcer {Device >> 8}";
                        break;
                    default:
                        ser = $"Unknown {Device:X4}";
                        break;
                }
                return base.ResponseAsString + Environment.NewLine + ser;
            }
        }

        /// <summary>
        /// Falls back to the plain number when Options is null or no entry has that model.
        /// </summary>
        private string ModelName(int model)
        {
            if (Options == null)
            {
                return model.ToString();
            }
            var item = Options.FirstOrDefault(x => x.Model == model);
            if (item == null)
            {
                return model.ToString();
            }
            return item.Label;
        }

        [XmlIgnore]
        public List<string> OldValue
        {
            get
            {
                List<string> ret = new List<string>();
                if (_old_Model != null)
                {
                    ret.Add(Language.ResX.AppResources.Model + " " + ModelName(_old_Model.Value));
                }
                return ret;
            }
        }

        [XmlIgnore]
        public List<string> NewValue
        {
            get
            {
                List<string> ret = new List<string>();
                if (_old_Model != null)
                {
                    ret.Add(Language.ResX.AppResources.Model + " " + ModelName(_model));
                }
                return ret;
            }
        }

        public string SettingUID
        {
            get
            {
                return "DeviceModel";
            }
        }

        public bool HasSettingChanged(IDevice device)
        {
            int changed = 0;
            // GetValueOrDefault(_model) makes "no pending edit" compare equal, so only a real
            // difference counts as a change.
            if (_old_Model.GetValueOrDefault(_model) == _model)
                _old_Model = null;
            else changed++;
            if (changed > 0)
                device.AddChange(this);
            else
                device.RemoveChange(this);
            return changed > 0;
        }

        public List<ModelOptions> Options { get; set; }
    }
}
