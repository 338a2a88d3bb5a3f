/*
 * Describes one logged session, filled from several paged replies to a single command: page 0
 * gives timing, location and summary statistics, and pages 1 and 2 each add two sensor
 * configurations. The alarm queries map reading channels onto those configurations, and the date
 * and count properties turn the stored seconds into times and reading counts. The request carries
 * the session number and page, so the caller must set Session and Page before each page is asked
 * for. Alarm queries need the configuration pages loaded first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Language.ResX;
using CommonComms;
using ComplianceInterfaces;

namespace SST4.Comms
{
    public class SST4SessionData : SendableCommsMessage, ILogSession,IAlarmConfig
    {
        bool _Selected;
        public SST4SessionData() : base()
        {
            Command = 0x61;
            Length = 0;
            // Both lists start empty so page processing can clear or append without null checks.
            SummaryLines = new List<string>();
            SensorConfig = new List<SensorConfig>();
        }

        public bool Downloaded
        {
            get;
            set;
        }

        public bool EventsDownloaded
        {
            get;
            set;
        }

        public List<string> SummaryLines
        {
            get;
            private set;
        }

        public event HandleLogSessionSelectionChanged SelectionChanged;

        [System.Xml.Serialization.XmlIgnore]
        public bool Selected
        {
            get
            {
                return _Selected;
            }
            set
            {
                _Selected = value;
                // Listeners hear every assignment, including one that repeats the current value.
                SelectionChanged?.Invoke(this);
            }
        }

        /// <summary>
        /// Appends formatted start and end times to the base text for display.
        /// </summary>
        public override string ResponseAsString => base.ResponseAsString+Environment.NewLine+ "Start: "+StartDateAsString+Environment.NewLine+ "End: " + EndDateAsString + Environment.NewLine;


        public bool LogsAvailable
        {
            get;
            set;
        }

        public bool EventsAvailable
        {
            get;
            set;
        }

        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {
                // Page decides the reply layout; a page other than 0, 1 or 2, or a reply shorter
                // than its page needs, returns false.
                if (Page == 0)
                {
                    if (Length >= 88)
                    {
                        // Fields follow in order: session word, one pad byte, start and end
                        // seconds, interval word, a Location message of its own length, an alarm
                        // status byte, event count, then twenty statistic words.
                        int offset = 0;
                        Session = BitConverter.ToUInt16(Data, offset);
                        offset += 2;
                        if (Length > 87)
                        {
                            offset++;//pad byte
                        }
                        StartDateSeconds = BitConverter.ToUInt32(Data, offset);
                        offset += 4;
                        EndDateSeconds = BitConverter.ToUInt32(Data, offset);
                        offset += 4;
                        Interval = BitConverter.ToUInt16(Data, offset);
                        offset += 2;

                        // The location is parsed from the middle of the buffer, and its own Length
                        // moves the offset on, so every later field depends on it.
                        Location = Factory.CreateMessage<Location>(Data, offset);
                        offset += Location.Length;
                        // Temperature is present when bit 0 of the status byte is clear; a set bit
                        // means no temperature.
                        HasTemperature = ((Data[offset] & 0x01) == 0x00);
                        offset += 1;//alarm status
                        NumberOfEvents = BitConverter.ToUInt16(Data, offset);
                        offset += 2;
                        // Minimum, maximum and average arrays hold four words each; the STEL and
                        // TWA arrays hold two each, 20 words or 40 bytes in all.
                        MinimumValues = new UInt16[4];
                        for (int i = 0; i < MinimumValues.Length; i++)
                        {
                            MinimumValues[i] = BitConverter.ToUInt16(Data, offset);
                            offset += 2;
                        }
                        MaximumValues = new UInt16[4];
                        for (int i = 0; i < MaximumValues.Length; i++)
                        {
                            MaximumValues[i] = BitConverter.ToUInt16(Data, offset);
                            offset += 2;
                        }
                        AverageValues = new UInt16[4];
                        for (int i = 0; i < AverageValues.Length; i++)
                        {
                            AverageValues[i] = BitConverter.ToUInt16(Data, offset);
                            offset += 2;
                        }
                        STELMinimum = new UInt16[2];
                        for (int i = 0; i < STELMinimum.Length; i++)
                        {
                            STELMinimum[i] = BitConverter.ToUInt16(Data, offset);
                            offset += 2;
                        }
                        STELMaximum = new UInt16[2];
                        for (int i = 0; i < STELMaximum.Length; i++)
                        {
                            STELMaximum[i] = BitConverter.ToUInt16(Data, offset);
                            offset += 2;
                        }
                        TWAMinimum = new UInt16[2];
                        for (int i = 0; i < TWAMinimum.Length; i++)
                        {
                            TWAMinimum[i] = BitConverter.ToUInt16(Data, offset);
                            offset += 2;
                        }
                        TWAMaximum = new UInt16[2];
                        for (int i = 0; i < TWAMaximum.Length; i++)
                        {
                            TWAMaximum[i] = BitConverter.ToUInt16(Data, offset);
                            offset += 2;
                        }

                        // Longer replies carry two availability flags after the statistics, each
                        // true only for a byte of exactly 0x01; shorter replies get both set true.
                        if (Length >= 90)
                        {
                            EventsAvailable = Data[offset] == 0x01;
                            offset++;
                            LogsAvailable = Data[offset] == 0x01;
                            offset++;
                        }
                        else
                        {
                            LogsAvailable = true;
                            EventsAvailable = true;
                        }
                        // Summary lines are rebuilt from scratch, so processing page 0 again does
                        // not duplicate them.
                        SummaryLines.Clear();
                        SummaryLines.Add(AppResources.Session + " " + Session.ToString());
                        SummaryLines.Add(StartDateAsString);

                        return true;
                    }
                }
                else if (Page == 1)
                {
                    if (Length >= 128)
                    {
                        int offset = 0;
                        // The second configuration starts right after the first, at the first
                        // one's parsed length.
                        SensorConfig s1 = Factory.CreateMessage<SensorConfig>(Data, offset);
                        offset +=s1.Length;
                        SensorConfig s2 = Factory.CreateMessage<SensorConfig>(Data, offset);
                        // The list is never cleared here, so page 1 then page 2 gives four entries
                        // in arrival order, and lookups by SensorNumber take the first match.
                        SensorConfig.Add(s1);
                        SensorConfig.Add(s2);
                        return true;
                    }
                }
                else if (Page == 2)
                {
                    if (Length >= 128)
                    {
                        int offset = 0;
                        SensorConfig s1 = Factory.CreateMessage<SensorConfig>(Data, offset);
                        offset += s1.Length;
                        SensorConfig s2 = Factory.CreateMessage<SensorConfig>(Data, offset);
                        SensorConfig.Add(s1);
                        SensorConfig.Add(s2);
                        return true;
                    }
                }
                    return false;
            }
            return false;
        }

        public int Session
        {
            get;
            set;
        }
        public UInt16 Page
        {
            get;
            set;
        }

        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            if (Sending && !SendRaw)
            {
                Data = new byte[3];
                Length = 3;
                // Payload is three bytes: session number as a 16-bit word in host order, then the
                // page number in one byte.
                Array.Copy(BitConverter.GetBytes((UInt16)Session), 0, Data, 0, 2);
                Data[2] = (byte)Page;

                return DoGetBytes(route, Data, no_pin);
            }
            return base.GetBytes(route, no_pin);
        }

 
		/// <summary>
		/// Reports whether any of the first five alarm slots for the channel's sensor holds
		/// something other than 0xffff, which marks an unset alarm; channels above 3 return false.
		/// </summary>
		public bool HasChannelAlarm(int channel)
		{
			if (channel > 3)
			{
				return false;
			}
			// Reading channels 5 and 6 use sensor 2's configuration and channels 7 and 8 use
			// sensor 3's; other channels map to the sensor of the same number.
			int al_channel = channel;
            if ((channel == 5)||(channel == 6))
            {
                al_channel = 2;
            }
            if ((channel == 7)||(channel == 8))
            {
                al_channel = 3;
            }
			SensorConfig c = SensorConfig.FirstOrDefault(f => (f.SensorNumber == al_channel));
			for (int i = 0; i < 5; i++)
			{
				if (c.Alarms[i] != 0xffff)
				{
					return true;
				}
			}
			return false;
		}
        public bool IsAlarmSet(int channel, int alarm)
        {
            // Channel 4 and channels past 8 have no alarm configuration, so they report false.
            if ((channel == 4)||(channel>8))
            {
                return false;
            }
            int al_channel = channel;
            if ((channel == 5) || (channel == 6))
            {
                al_channel = 2;
            }
            if ((channel == 7) || (channel == 8))
            {
                al_channel = 3;
            }

            SensorConfig c = SensorConfig.FirstOrDefault(f => (f.SensorNumber == al_channel));
            // alarm indexes the configuration's Alarms array directly, with 0xffff meaning not
            // set.
            return (c.Alarms[alarm] != 0xffff);
        }

       /// <summary>
       /// Formats one alarm threshold: empty for channels without alarms, a localized not-set text
       /// for 0xffff, the sensor's error text for error codes, otherwise the value with units.
       /// </summary>
       public string GetAlarm(int channel, int alarm,out string units)
		{
            units = "";

            if ((channel == 4)||(channel > 8))
            {
                return "";
            }

            int al_channel = channel;
            if ((channel == 5) || (channel == 6))
            {
                al_channel = 2;
            }
            if ((channel == 7) || (channel == 8))
            {
                al_channel = 3;
            }
            SensorConfig c = SensorConfig.FirstOrDefault(f => (f.SensorNumber == al_channel));
            UInt16 val = c.Alarms[alarm];
            if (val == 0xffff)
            {
                return AppResources.NotSet;
            }
            if (c.SensorDefinition.IsError(val))
            {
                units = "";
                return c.SensorDefinition.ErrorValue(val);
            }           
			return c.ValueToString(val,out units);
		}

        public string GetAlarmResetMode(int channel)
        {
            int al_channel = channel;
            if ((channel == 5) || (channel == 6))
            {
                al_channel = 2;
            }
            if ((channel == 7) || (channel == 8))
            {
                al_channel = 3;
            }

            SensorConfig c = SensorConfig.FirstOrDefault(f => (f.SensorNumber == al_channel));
            // Bit 0 of AlarmResetMode chooses latching over automatic reset.
            return (c.AlarmResetMode & 0x01) == 1?AppResources.Latch:AppResources.Auto;
        }
        public string GetAlarmType(int channel,int alarm)
        {
            int al_channel = channel;
            if ((channel == 5) || (channel == 6))
            {
                al_channel = 2;
            }
            if ((channel == 7) || (channel == 8))
            {
                al_channel = 3;
            }

            SensorConfig c = SensorConfig.FirstOrDefault(f => (f.SensorNumber == al_channel));
            // Each alarm owns three bits of AlarmTypes, alarm n at bits 3n to 3n+2; for example
            // 0x23 gives alarm 0 type 3 (low) and alarm 1 type 4 (high); 0, 7 and anything else
            // show "--".
            switch(((c.AlarmTypes>>(3*alarm)) & 0x07))
            {
                case 1:
                    return AppResources.STELAlarm;
                case 2:
                    return AppResources.TWAAlarm;
                case 3:
                    return AppResources.LowAlarm;
                case 4:
                    return AppResources.HighAlarm;
                case 5:
                    return AppResources.LowLowAlarm;
                case 6:
                    return AppResources.HighHighAlarm;
            }
            return "--";
        }

        public string GetAlarmAckMode(int channel)
        {
            int al_channel = channel;
            if ((channel == 5) || (channel == 6))
            {
                al_channel = 2;
            }
            if ((channel == 7) || (channel == 8))
            {
                al_channel = 3;
            }

            SensorConfig c = SensorConfig.FirstOrDefault(f => (f.SensorNumber == al_channel));
            // Bit 7 of AlarmResetMode set means acknowledge is off.
            return ((c.AlarmResetMode & 0x80) == 0x80)? AppResources.Off: AppResources.On;
        }

        public UInt32 StartDateSeconds
        {
            get;
            set;
        }

        public UInt32 EndDateSeconds
        {
            get;
            set;
        }
        [System.Xml.Serialization.XmlIgnore]
        public DateTime StartDate
        {
            get
            {
                // Stored seconds count from midnight 1 January 2010; 10,000,000 ticks make one
                // second, so 86400 gives 2 January 2010.
                DateTime orig = new DateTime(2010, 1, 1, 0, 0, 0);
                return orig.Add(new TimeSpan(((long)StartDateSeconds) * 10000000));
            }
            set
            {
                TimeSpan ts = value - new DateTime(2010, 1, 1, 0, 0, 0);
                // The cast drops fractional seconds, so assigning and reading back rounds down to
                // the whole second.
                StartDateSeconds = (UInt32)ts.TotalSeconds;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public string StartDateAsString
        {
            get
            {
                if (StartDate == DateTime.MaxValue)
                {
                    return "Now";
                }
                return StartDate.ToString("dd MMM yyyy HH:mm");
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public string EndDateAsString
        {
            get
            {
                // An open session has EndTime at DateTime.MaxValue and is shown as "Now".
                if (EndTime == DateTime.MaxValue)
                {
                    return "Now";
                }
                return EndTime.ToString("dd MMM yyyy HH:mm");
            }
        }


        public bool HasTemperature
        {
            get;
            set;
        }

        public UInt32 NumberOfEvents
        {
            get;
            set;
        }

        public string UserID
        {
            get
            {
                return "";
            }
        }

        public UInt16[] MinimumValues
        {
            get;
            set;
        }
        public UInt16[] MaximumValues
        {
            get;
            set;
        }

        public UInt16[] AverageValues
        {
            get;
            set;
        }
        public ushort[] STELMinimum
        {
            get;set;
        }
        public ushort[] STELMaximum
        {
            get; set;
        }
        public ushort[] TWAMinimum
        {
            get; set;
        }
        public ushort[] TWAMaximum
        {
            get; set;
        }

        [System.Xml.Serialization.XmlIgnore]
        public DateTime EndTime
        {
            get
            {
                UInt32 seconds = EndDateSeconds;
                // UInt32.MaxValue marks a session that has not ended; it becomes DateTime.MaxValue
                // rather than a date about 136 years after 2010.
                if (seconds == UInt32.MaxValue)
                {
                    return DateTime.MaxValue;
                }
                DateTime orig = new DateTime(2010, 1, 1, 0, 0, 0);
                return orig.Add(new TimeSpan(((long)seconds) * 10000000));
            }
            set
            {
                TimeSpan ts = value - new DateTime(2010, 1, 1, 0, 0, 0);
                EndDateSeconds = (UInt32)ts.TotalSeconds;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public int NumberSavedReadings
        {
            get
            {
                if (EndTime == DateTime.MaxValue)
                {
                    // Counts readings at the start and then every Interval seconds, inclusive: 600
                    // seconds with an Interval of 60 gives (600 + 60) / 60 = 11; an open session
                    // measures up to the current local time.
                    return (int)(((DateTime.Now - StartDate).TotalSeconds + Interval) / Interval);
                }
                return (int)(((EndTime - StartDate).TotalSeconds + Interval) / Interval);
            }
        }

        public int Interval
        {
            get;
            set;
        }

        [System.Xml.Serialization.XmlIgnore]
        public UInt32 NumberReadings
        {
            get
            {
                TimeSpan ts;
                if (EndTime == DateTime.MaxValue)
                {
                    ts = DateTime.Now - StartDate;
                }
                else
                {
                    ts = EndTime - StartDate;
                }
                
                // Same inclusive count as NumberSavedReadings, returned unsigned.
                return (uint)((ts.TotalSeconds + Interval) / Interval);
            }
        }

        public Location Location
        {
            get;
            set;
        }

        public List<SensorConfig> SensorConfig
        {
            get;
            set;
        }
    }
}
