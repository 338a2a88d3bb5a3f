using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml.Serialization;
using ComplianceDebug;
using ComplianceInterfaces;
using Language.ResX;

namespace CommonComms
{
    /// <summary>
    /// Command 42 bump settings: a 16-bit maximum time in seconds followed by a speed byte from 0
    /// to 2.
    /// </summary>
    public class BumpConfig : SendableCommsMessage, ISettingChanged, ISaveableSetting
    {
        private ushort? _old_MaximumTime;
        private ushort _MaximumTime;
        private byte? _old_Speed;
        private byte _Speed;

        #region Construction
        public BumpConfig()
        {
            this.Command = 42;
            this.Length = 3;
        }
        #endregion

        #region ISettingChanged and ISaveableSetting

        /// <summary>
        /// Clear any changes.
        /// </summary>
        public void ClearChanges()
        {
            _old_MaximumTime = null;
            _old_Speed = null;
        }

        /// <summary>
        /// Create default from data from device.
        /// </summary>
        public void CreateDefault(IDevice device, Object data)
        {
            // Fields are set directly so these defaults are not reported as edits.
            _MaximumTime = 60;
            _Speed = 0;
            this.ClearChanges();
        }

        /// <summary>
        /// Maximum bump time in seconds
        /// </summary>
        public ushort MaximumTime
        {
            get { return _MaximumTime; }
            set
            {
                if ((!_old_MaximumTime.HasValue) && (_MaximumTime != value))
                    _old_MaximumTime = _MaximumTime;
                _MaximumTime = value;
            }
        }

        /// <summary>
        /// 0=slow, 1=medium, 2=fast
        /// </summary>
        public byte Speed
        {
            get { return _Speed; }
            set
            {
                if ((!_old_Speed.HasValue) && (_Speed != value))
                    _old_Speed = _Speed;
                _Speed = value;
            }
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

                if (_old_MaximumTime != null)
                {
                    //[Language]:Bump Maximum time: new bump maximum time in seconds or mins
                    result.Add(AppResources.BumpMaximumTime + " " + this.MaximumTime + " " + AppResources.sec);
                }
                if (_old_Speed != null)
                {
                    //[Language]:Bump Speed: new bump speed
                    result.Add(AppResources.BumpSpeed + " " + this.SpeedAsString(this.Speed));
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

                if (_old_MaximumTime != null)
                {
                    //[Language]:Bump Maximum time: Old bump maximum time in seconds or mins
                    result.Add(AppResources.BumpMaximumTime + " " + _old_MaximumTime.Value + " " + AppResources.sec);
                }
                if (_old_Speed != null)
                {
                    //[Language]:Bump Speed: old bump speed
                    result.Add(AppResources.BumpSpeed + " " + this.SpeedAsString(_old_Speed.Value));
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
            // Edits that were reverted to the device's value are dropped here, so only real
            // differences count.
            if (_old_MaximumTime.GetValueOrDefault(this.MaximumTime) == this.MaximumTime)
                _old_MaximumTime = null;
            else n++;
            if (_old_Speed.GetValueOrDefault(this.Speed) == this.Speed)
                _old_Speed = null;
            else n++;

            if (n > 0)
                device.AddChange(this);
            else
                device.RemoveChange(this);

            return (n > 0);
        }

        public string SpeedAsString(Byte speed)
        {
            switch (speed)
            {
                case 0:
                    //[Language]:Slow: Speed text indicating slow
                    return AppResources.Slow;
                case 1:
                    //[Language]:Medium: Speed text indicating medium
                    return AppResources.Medium;
                case 2:
                    //[Language]:Fast: Speed text indicating fast
                    return AppResources.Fast;
            }
            // Speeds outside 0 to 2 show as an empty string.
            return "";
        }

        public String SettingUID { get { return "BumpConfig"; } }
        public String ElementName { get { return "BumpConfig"; } }

        #endregion

        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {
                int iOffset = 0;

                this._MaximumTime = BitConverter.ToUInt16(this.Data, iOffset);
                iOffset += 2;
                this._Speed = this.Data[iOffset];
                // An out-of-range speed from the device is forced to 0 (slow), so it always maps
                // to a known label.
                if (this._Speed > 2)
                    this._Speed = 0;

                this.ClearChanges(); 
                Log.Debug("Tapped BumpConfig");
                return true;
            }
            return false;
        }

        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            if (this.Sending)
            {
                // When SendRaw is set, the existing Data is sent unchanged.
                if (!this.SendRaw)
                {
                    this.Data = new byte[this.Length];
                    Array.Copy(BitConverter.GetBytes(this.MaximumTime), 0, this.Data, 0, 2);
                    this.Data[2] = this.Speed;
                }
                return this.DoGetBytes(route, this.Data, no_pin);
            }
            return base.GetBytes(route, no_pin);
        }
        public void Save(System.Xml.XmlWriter xml)
        {
            xml.WriteRaw(this.SerializeToString());
        }

        /// <summary>
        /// Loads the message from the stored value in the Xml.
        /// </summary>
        /// <param name="content">The content from the Xml docunment.</param>
        /// <param name="device">The device</param>
        /// <returns></returns>
        public static BumpConfig LoadMessage(string content, IDevice device)
        {
            using (TextReader sr = new StringReader(content))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(BumpConfig));

                BumpConfig setting = (BumpConfig)serializer.Deserialize(sr);

                // Setters may have recorded old values while deserializing; clear them so the
                // loaded setting is the baseline.
                setting.ClearChanges();

                return setting;
            }
        }

    }
}
