/*
 * Encodes and decodes the device's service record: service and first-use dates, activation and
 * alarm timers, expiry actions, PCB and battery serials, battery data, and one seven-byte block
 * per sensor. ProcessResponse reads a fixed 46-byte header and then as many sensor blocks as fit,
 * and GetBytes writes the same layout back when sending. Five editable settings record their value
 * before the first change. HasSettingChanged compares those snapshots with the current values and
 * registers the message with the device, while NewValue and OldValue describe the differences.
 * ClearChanges drops every snapshot and runs at the end of each parse, so received values are not
 * seen as edits.
 */
using System;
using System.Collections.Generic;
using ComplianceInterfaces;
using Language.ResX;
using ComplianceDebug;

namespace CommonComms
{
    public class ServiceInformation : SendableCommsMessage, ISettingChanged
    {

        public ServiceInformation()
        {
            Command = 0x0E;
        }

        public UInt32 TimeSinceActivation { get; set; }
        public UInt32 TotalAlarmTime { get; set; }

        /// <summary>
        /// Backing field and its first-change snapshot; a null snapshot means no change is pending.
        /// </summary>
        uint _AllowedActivationTime;
        uint? _old_AllowedActivationTime;
        public UInt32 AllowedActivationTime
        {
            get
            {
                return _AllowedActivationTime;
            }
            set
            {
                // Only the first set after a clear records the previous value, so repeated edits
                // still compare against the original.
                if (!_old_AllowedActivationTime.HasValue)
                {
                    _old_AllowedActivationTime = _AllowedActivationTime;
                }
                _AllowedActivationTime = value;
            }
        }

        /// <summary>
        /// Expresses the seconds-based allowance in 30-day months, since 2592000 is 30*24*60*60.
        /// Reading truncates, so 7776000 seconds is 3 months and 7775999 is 2; setting 3 stores
        /// 7776000.
        /// </summary>
        public int AllowedActivationTimeMonths
        {
            get
            {
                return (int)(AllowedActivationTime / 2592000);
            }
            set
            {
                // Goes through AllowedActivationTime so that the change snapshot is taken.
                AllowedActivationTime = (uint)value * 30 * 24 * 60 * 60;
            }
        }

        public DateTime FirstUse { get; set; }

        /// <summary>
        /// Bit 0 selects inhibiting use when service is due, and bit 1 when activation has expired.
        /// A clear bit means the user is only warned, matching the labels that NewValue uses.
        /// </summary>
        byte _ActionOnExpired;
        byte? _old_ActionOnExpired;
        public byte ActionOnExpired
        {
            get
            {
                return _ActionOnExpired;
            }
            set
            {
                if (!_old_ActionOnExpired.HasValue)
                {
                    _old_ActionOnExpired = _ActionOnExpired;
                }
                _ActionOnExpired = value;
            }
        }

        public bool ServiceInhibitUse
        {
            get
            {
                return ((_ActionOnExpired & 0x01) == 0x01);
            }
            set
            {
                // Starts from the backing field and writes through ActionOnExpired so the snapshot
                // is taken. With 0x03 stored, setting false gives 0x02 and leaves bit 1 alone.
                byte v = _ActionOnExpired;
                if (value)
                    v |= 1;
                else
                    v &= 0xFE;
                ActionOnExpired = v;
            }
        }

        public bool ActivationInhibitUse
        {
            get
            {
                return ((_ActionOnExpired & 0x02) == 0x02);
            }
            set
            {
                byte v = _ActionOnExpired;
                if (value)
                    v |= 2;
                else
                    v &= 0xFD;
                ActionOnExpired = v;
            }
        }

        public byte BatteryHealth { get; set; }

        public UInt32 BatteryRunTime { get; set; }

        DateTime _ServiceDue;
        DateTime? _oldServiceDue;
        public DateTime ServiceDue
        {
            get
            {
                return _ServiceDue;
            }
            set
            {
                if (!_oldServiceDue.HasValue)
                {
                    _oldServiceDue = _ServiceDue;
                }
                _ServiceDue = value;
            }
        }

        /// <summary>
        /// For the serial strings an empty snapshot stands for no snapshot. While the stored serial
        /// is null or empty, each set snapshots it again and no change is reported.
        /// </summary>
        string _BatterySerialNumber;
        string _old_BatterySerialNumber;
        public string BatterySerialNumber
        {
            get
            {
                return _BatterySerialNumber;
            }
            set
            {
                if (String.IsNullOrEmpty(_old_BatterySerialNumber))
                {
                    _old_BatterySerialNumber = _BatterySerialNumber;
                }
                _BatterySerialNumber = value;
            }
        }

        string _PCBSerialNumber;
        string _old_PCBSerialNumber;
        public string PCBSerialNumber
        {
            get
            {
                return _PCBSerialNumber;
            }
            set
            {
                if (String.IsNullOrEmpty(_old_PCBSerialNumber))
                {
                    _old_PCBSerialNumber = _PCBSerialNumber;
                }
                _PCBSerialNumber = value;
            }
        }

        /// <summary>
        /// Returns the second character of the PCB serial, so "A3B0001" gives "3". An empty,
        /// one-character or not-set serial gives an empty string.
        /// </summary>
        public string PCBRevision
        {
            get
            {
                if (String.IsNullOrEmpty(PCBSerialNumber))
                    return "";
                if (PCBSerialNumber.Length < 2)
                    return "";
                if (AppResources.NotSet.Equals(PCBSerialNumber))
                    return "";

                return PCBSerialNumber.Substring(1, 1);
            }
        }

        public List<SensorServiceInformation> SensorInformation { get; set; }

        /// <summary>
        /// Serial snapshots are reset to empty, which these fields treat as no snapshot.
        /// </summary>
        public void ClearChanges()
        {
            _old_BatterySerialNumber = String.Empty;
            _old_PCBSerialNumber = String.Empty;
            _oldServiceDue = null;
            _old_AllowedActivationTime = null;
            _old_ActionOnExpired = null;
        }

        /// <summary>
        /// Lists one labelled current value per pending change. Expiry-action entries appear only
        /// for bits that differ from the snapshot, showing InhibitUse for a set bit and WarnUser
        /// for a clear one.
        /// </summary>
        public List<string> NewValue
        {
            get
            {
                List<string> result = new List<string>();
                if (!string.IsNullOrEmpty(_old_PCBSerialNumber))
                {
                    result.Add(AppResources.PCBSerialNumber + " " + this.PCBSerialNumber);
                }

                if (!string.IsNullOrEmpty(_old_BatterySerialNumber))
                {
                    result.Add(AppResources.BatterySerialNumber + " " + this.BatterySerialNumber);
                }

                if (_oldServiceDue.HasValue)
                {
                    // The "yyy" format prints the year with at least three digits, so a four-digit
                    // year appears in full.
                    result.Add(AppResources.ServiceDue + " " + this.ServiceDue.ToString("dd MMM yyy"));
                }

                if (_old_AllowedActivationTime.HasValue)
                {
                    result.Add(AppResources.ActivationTime + " " + this.AllowedActivationTimeMonths.ToString());
                }

                if (_old_ActionOnExpired.HasValue)
                {
                    if ((this.ActionOnExpired & 0x01) != (_old_ActionOnExpired.Value & 0x01))
                    {
                        if ((this.ActionOnExpired & 0x01) == 0x01)
                        {
                            result.Add(AppResources.ServiceDue + ": " + AppResources.InhibitUse);
                        }
                        else
                        {
                            result.Add(AppResources.ServiceDue + ": " + AppResources.WarnUser);
                        }
                    }
                    if ((this.ActionOnExpired & 0x02) != (_old_ActionOnExpired.Value & 0x02))
                    {
                        if ((this.ActionOnExpired & 0x02) == 0x02)
                        {
                            result.Add(AppResources.ActivationExpired + ": " + AppResources.InhibitUse);
                        }
                        else
                        {
                            result.Add(AppResources.ActivationExpired + ": " + AppResources.WarnUser);
                        }
                    }
                }

                return result;
            }

        }

        /// <summary>
        /// Mirrors NewValue using the snapshot values, with the same conditions, so both lists line
        /// up entry for entry.
        /// </summary>
        public List<string> OldValue
        {
            get
            {
                List<string> result = new List<string>();
                if (!string.IsNullOrEmpty(_old_PCBSerialNumber))
                {
                    result.Add(AppResources.PCBSerialNumber + " " + this._old_PCBSerialNumber);
                }

                if (!string.IsNullOrEmpty(_old_BatterySerialNumber))
                {
                    result.Add(AppResources.BatterySerialNumber + " " + this._old_BatterySerialNumber);
                }

                if (_oldServiceDue.HasValue)
                {
                    result.Add(AppResources.ServiceDue + " " + this._oldServiceDue.Value.ToString("dd MMM yyy"));
                }

                if (_old_AllowedActivationTime.HasValue)
                {
                    // Converts the stored seconds to whole 30-day months, as
                    // AllowedActivationTimeMonths does.
                    result.Add(AppResources.ActivationTime + " " + (_old_AllowedActivationTime.Value / (30 * 24 * 60 * 60)).ToString());
                }

                if (_old_ActionOnExpired.HasValue)
                {
                    // Which bits differ is still decided against the current value; only the label
                    // comes from the snapshot.
                    if ((this.ActionOnExpired & 0x01) != (_old_ActionOnExpired.Value & 0x01))
                    {
                        if ((this._old_ActionOnExpired.Value & 0x01) == 0x01)
                        {
                            result.Add(AppResources.ServiceDue + ": " + AppResources.InhibitUse);
                        }
                        else
                        {
                            result.Add(AppResources.ServiceDue + ": " + AppResources.WarnUser);
                        }
                    }
                    if ((this.ActionOnExpired & 0x02) != (_old_ActionOnExpired.Value & 0x02))
                    {
                        if ((this._old_ActionOnExpired.Value & 0x02) == 0x02)
                        {
                            result.Add(AppResources.ActivationExpired + ": " + AppResources.InhibitUse);
                        }
                        else
                        {
                            result.Add(AppResources.ActivationExpired + ": " + AppResources.WarnUser);
                        }
                    }
                }

                return result;
            }

        }

        public string SettingUID => "ServiceInformation";

        /// <summary>
        /// A snapshot equal to the current value means the edit was undone, so it is dropped rather
        /// than counted. The message is added to the device's change list when any setting still
        /// differs and removed otherwise, and the result says whether any differs.
        /// </summary>
        public bool HasSettingChanged(IDevice device)
        {
            int chgs = 0;
            if (!String.IsNullOrEmpty(_old_BatterySerialNumber))
            {
                if (this._BatterySerialNumber == _old_BatterySerialNumber)
                {
                    _old_BatterySerialNumber = string.Empty;
                }
                else
                    chgs++;
            }
            if (!String.IsNullOrEmpty(_old_PCBSerialNumber))
            {
                if (this._PCBSerialNumber == _old_PCBSerialNumber)
                {
                    _old_PCBSerialNumber = string.Empty;
                }
                else
                    chgs++;
            }
            if (_oldServiceDue.HasValue)
            {
                if (this._oldServiceDue.Value == this.ServiceDue)
                {
                    _oldServiceDue = null;
                }
                else
                    chgs++;
            }
            if (_old_AllowedActivationTime.HasValue)
            {
                if (this._old_AllowedActivationTime.Value == this.AllowedActivationTime)
                {
                    _old_AllowedActivationTime = null;
                }                
                else
                    chgs++;
            }
            if (_old_ActionOnExpired.HasValue)
            {
                if (this._old_ActionOnExpired.Value == this.ActionOnExpired)
                {
                    _old_ActionOnExpired = null;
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

        /// <summary>
        /// Only an outgoing, non-raw message is rebuilt from the properties; otherwise the base
        /// class encodes it.
        /// </summary>
        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            if (Sending && !SendRaw)
            {
                // The 46 header bytes are five 4-byte values, the action byte, two 10-byte
                // serials, the health byte and the 4-byte run time. Each sensor adds 4+1+2 bytes,
                // so two sensors give 60.
                Length = 46 + SensorInformation.Count * 7;
                Data = new byte[Length];
                int o = 0;

                // Integers are written with BitConverter, so byte order follows the host, and
                // dates become 4-byte timestamps through ToTimeStamp.
                Array.Copy(BitConverter.GetBytes(ServiceDue.ToTimeStamp()), 0, Data, o, 4);
                o += 4;
                Array.Copy(BitConverter.GetBytes(TimeSinceActivation), 0, Data, o, 4);
                o += 4;
                Array.Copy(BitConverter.GetBytes(TotalAlarmTime), 0, Data, o, 4);
                o += 4;
                Array.Copy(BitConverter.GetBytes(AllowedActivationTime), 0, Data, o, 4);
                o += 4;
                Array.Copy(BitConverter.GetBytes(FirstUse.ToTimeStamp()), 0, Data, o, 4);
                o += 4;
                Data[o]=ActionOnExpired;
                o++;
                // Serials are right-trimmed, NUL-padded and cut to exactly 10 ASCII bytes.
                Array.Copy(StringExtensions.GetBytes(PCBSerialNumber, 10), 0, Data, o, 10);
                o += 10;
                Array.Copy(StringExtensions.GetBytes(BatterySerialNumber, 10), 0, Data, o, 10);
                o += 10;
                Data[o] = BatteryHealth;
                o++;
                Array.Copy(BitConverter.GetBytes(BatteryRunTime), 0, Data, o, 4);
                o += 4;

                foreach (SensorServiceInformation sv in SensorInformation)
                {
                    Array.Copy(BitConverter.GetBytes(sv.PPMHours), 0, Data, o, 4);
                    o += 4;
                    Data[o] = sv.Health;
                    o++;
                    Array.Copy(BitConverter.GetBytes(sv.Peak), 0, Data, o, 2);
                    o += 2;
                }

                return DoGetBytes(route, this.Data, no_pin);
            }

            return base.GetBytes(route, no_pin);
        }

        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {
                int o = 0;
                UInt32 t = BitConverter.ToUInt32(Data, o);
                // These assignments go through the property setters and take snapshots, which
                // ClearChanges below discards.
                ServiceDue = t.TimeStampToDateTime();
                o += 4;
                TimeSinceActivation = BitConverter.ToUInt32(Data, o);
                o += 4;
                TotalAlarmTime = BitConverter.ToUInt32(Data, o);
                o += 4;
                AllowedActivationTime = BitConverter.ToUInt32(Data, o);
                o += 4;
                t = BitConverter.ToUInt32(Data, o);
                FirstUse = t.TimeStampToDateTime();
                o += 4;

                ActionOnExpired = Data[o];
                o++;

                // The serials are written to the backing fields directly, bypassing the snapshot
                // logic.
                _PCBSerialNumber = StringExtensions.ByteToString(Data, o, 10);
                o += 10;

                _BatterySerialNumber = StringExtensions.ByteToString(Data, o, 10);
                o += 10;

                BatteryHealth = Data[o];
                o++;

                BatteryRunTime = BitConverter.ToUInt32(Data, o);
                o += 4;

                // A serial that is empty, or that has characters other than letters, digits,
                // underscores and spaces, is replaced with the localized not-set text.
                _PCBSerialNumber = _PCBSerialNumber.ValidateSerialString(AppResources.NotSet);
                _BatterySerialNumber = _BatterySerialNumber.ValidateSerialString(AppResources.NotSet);

                // Whatever follows the 46-byte header is read as 7-byte sensor blocks. With Length
                // 60 that is two sensors, and a trailing partial block is ignored.
                int numsensors = (Length - o) / 7;

                SensorInformation = new List<SensorServiceInformation>();
                for (int i = 0; i < numsensors; i++)
                {
                    SensorServiceInformation s = new SensorServiceInformation();

                    s.PPMHours = BitConverter.ToUInt32(Data, o);
                    o += 4;
                    s.Health = Data[o];
                    o++;
                    s.Peak = BitConverter.ToUInt16(Data, o);
                    o += 2;
                    // Sensors are numbered by their position in the reply, starting from 0.
                    s.SensorNumber = i;
                    SensorInformation.Add(s);
                }

                // Must come after all the setters above; otherwise the freshly received values
                // would be reported as pending changes.
                ClearChanges();

                return true;
            }
            return false;
        }

    }

    /// <summary>
    /// One per-sensor service block holding PPM hours, health and peak as read from the reply.
    /// </summary>
    public class SensorServiceInformation
    {
        public int SensorNumber { get; set; }

        public byte Health { get; set; }

        public UInt32 PPMHours { get; set; }

        public UInt16 Peak { get; set; }

    }

    public class ActivationTimeOption
    {

        public int ActivationTime { get; set; }
        public string Label { get; set; }
    }

}
