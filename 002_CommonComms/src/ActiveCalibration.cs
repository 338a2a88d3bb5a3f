/*
 * Carries the device's active-calibration choice, a single flag selecting user or factory
 * calibration, as command 18 with a one-byte payload. A device response fills the flag from bit 0,
 * and a send packs it back into that bit. Assigning UserCal remembers the first value it replaced,
 * so OldValue and NewValue can describe an edit. ClearChanges, CreateDefault, a processed response
 * or an XML load resets that baseline. HasSettingChanged then decides whether the device keeps
 * this object in its change list.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using ComplianceInterfaces;
using ComplianceDebug;
using Language.ResX;

namespace CommonComms
{
    public class ActiveCalibration : SendableCommsMessage, ISettingChanged, ISaveableSetting
    {
        /// <summary>
        /// Baseline value before the first edit; null means no change is pending.
        /// </summary>
        private bool? _old_UserCal;
        private bool _UserCal;

        public ActiveCalibration()
        {
            this.Command = 18;
            this.Length = 1;
        }

        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {
                // Only bit 0 is read. The setter may record a baseline here, so ClearChanges
                // follows to make the device value the new baseline.
                UserCal = ((this.Data[0] & 1) == 1) ? true : false;

                this.ClearChanges();

                Log.Debug("Tapped ActiveCalibration");

                return true;
            }
            return false;
        }

        public override byte[] GetBytes(CommsChannel route, bool no_pin=false)
        {
            // Only a non-raw send rebuilds the payload; a read request or a raw send is built by
            // the base class.
            if (this.Sending && !this.SendRaw)
            {
                this.Data = new byte[1];

                this.Data[0] = 0;
                if (UserCal)
                    Data[0] |= 1;
                return this.DoGetBytes(route, Data, no_pin);
            }
            return base.GetBytes(route, no_pin); ;
        }

        public bool UserCal
        {
            get { return _UserCal; }
            set
            {
                // Only the first differing assignment records the baseline, so false to true and
                // back to false keeps false as the old value, and HasSettingChanged later finds no
                // change.
                if ((!_old_UserCal.HasValue) && (_UserCal != value))
                    _old_UserCal = _UserCal;
                _UserCal = value;
            }
        }

        #region ISettingChanged and ISaveableSetting

        /// <summary>
        /// Clear any changes.
        /// </summary>
        public void ClearChanges()
        {
            _old_UserCal = null;
        }

        /// <summary>
        /// Create default from data from device.
        /// </summary>
        public void CreateDefault(IDevice device, Object data)
        {
            // Writes the field directly so no baseline is recorded.
            _UserCal = false;
            this.ClearChanges();
        }

        /// <summary>
        /// New value(s) of changes
        /// </summary>
        [XmlIgnore]
        public List<string> NewValue
        {
            get
            {
                List<string> result = new List<string>();

                if (_old_UserCal != null)
                {
                    result.Add(AppResources.ActiveCalibration + " " + (_UserCal ? AppResources.User : AppResources.Factory));
                }
                return result;
            }
        }

        /// <summary>
        /// Old value(s) of changes
        /// </summary>
        [XmlIgnore]
        public List<string> OldValue
        {
            get
            {
                List<string> result = new List<string>();

                if (_old_UserCal != null)
                {
                    result.Add(AppResources.ActiveCalibration + " " + (_old_UserCal.Value ? AppResources.User : AppResources.Factory));
                }
                return result;
            }
        }


        /// <summary>
        /// Checks if the setting has changed. Pass in the device, change the UI to indicated its been edited
        /// ie set font to bold, and add the setting to the Xml document
        /// </summary>
        /// <param name="device">The device.</param>
        /// <returns></returns>
        public bool HasSettingChanged(IDevice device)
        {
            int n = 0;
            // With no baseline, GetValueOrDefault returns the current value, so the setting counts
            // as unchanged; an edit reverted to its baseline is also dropped here.
            if (_old_UserCal.GetValueOrDefault(this._UserCal) == _UserCal)
                _old_UserCal = null;
            else n++;
            
 
           if (n > 0)
                device.AddChange(this);
            else
                device.RemoveChange(this);

            return (n > 0);
        }

        public String SettingUID { get { return "ActiveCalibration"; } }
        public String ElementName { get { return "ActiveCalibration"; } }

        public void Save(XmlWriter xml)
        {
            xml.WriteRaw(this.SerializeToString());
        }

        /// <summary>
        /// Loads the message from the stored value in the Xml.
        /// </summary>
        /// <param name="content">The content from the Xml docunment.</param>
        /// <param name="device">The device</param>
        /// <returns></returns>
        public static ActiveCalibration LoadMessage(string content, IDevice device)
        {
            using (TextReader sr = new StringReader(content))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(ActiveCalibration));

                ActiveCalibration setting = (ActiveCalibration)serializer.Deserialize(sr);

                // XmlSerializer assigns UserCal through its setter, which records false as a
                // baseline when the stored value is true; clearing makes the loaded value the
                // baseline.
                setting.ClearChanges();

                return setting;
            }
        }

        #endregion

    }
}
