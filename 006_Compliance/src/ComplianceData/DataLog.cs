/*
 * Keeps one recorded log (a header of channels and alarms, timestamped reading points and events)
 * and moves it between providers, XML files and CSV text. AddHeader starts a fresh log from a
 * header provider, then AppendData and AppendEventData add readings and events batch by batch,
 * with _offset and ReadingsSoFar counting across batches. Save serializes the whole object to XML
 * and passes it to a platform ISave service. Read and ConvertToCSV load such XML back, and
 * ConvertToCSV writes a CSV file beside the source through WriteCSV.
 */
using ComplianceInterfaces;
using Compliance.Data;
using ComplianceDebug;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Xamarin.Forms;

namespace ComplianceData
{
    public class DataLog : ILogData
    {
        /// <summary>
        /// XmlSerializer needs this parameterless constructor, and the collections are created here
        /// so a new or deserialized log can be appended to at once.
        /// </summary>
        public DataLog()
        {
            Header = new DatalogHeader();
            Values = new List<DatalogPoint>();
            Events = new List<EventLog>();
        }


        /// <summary>
        /// XmlIgnore keeps this and the other runtime or computed members out of the XML; only
        /// Header, Values and Events are saved.
        /// </summary>
        [XmlIgnore]
        public ILogSession Session { get; set; }  // Identify the source of the session

        [XmlIgnore]
        public int ReadingsSoFar { get; set; }

        [XmlIgnore]
        public int TotalReadings
        {
            get
            {
                // With no session the count is the points held in memory; with a session it is the
                // session's own saved-reading count.
                if (Session == null)
                    return Values.Count;
                else return Session.NumberSavedReadings;
            }
        }
        [XmlIgnore]
        public DateTime StartTime
        {
            get
            {
                return Header.StartDate;
            }
        }

        [XmlIgnore]
        public DateTime EndTime
        {
            get
            {
                // Treats Interval as seconds at 10,000,000 ticks each, with the fraction dropped
                // by the long cast; for example, 60 points at Interval 30 give 1800 s, so EndTime
                // is 30 minutes after StartDate.
                return Header.StartDate.Add(new TimeSpan(Values.Count * (long)Header.Interval * 10000000L));
            }
        }

        /// <summary>
        /// Offset given to the next appended point; AddHeader resets it to 0 and AppendData
        /// advances it by one per reading.
        /// </summary>
        private int _offset = 0;



        /// <summary>
        /// Returns null when the file cannot be opened or parsed, after logging the exception
        /// message.
        /// </summary>
        public static DataLog Read(string path)
        {
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces(new XmlQualifiedName[] { XmlQualifiedName.Empty });
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(DataLog));
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.OmitXmlDeclaration = true;

            DataLog logData = null;

            try
            {

                using (FileStream stream = new FileStream(path, FileMode.Open))
                using (var reader = System.Xml.XmlReader.Create(stream))
                {
                    logData = (DataLog)xmlSerializer.Deserialize(reader);
                }
            }
            catch (Exception e )
            {
                Log.Error("Error reading session " + e.Message);
            }
            return logData;
        }

        public static string ConvertToCSV (string path )
        {
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces(new XmlQualifiedName[] { XmlQualifiedName.Empty });
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(DataLog));
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.OmitXmlDeclaration = true;

            try
            {

                DataLog logData;

                using (FileStream stream = new FileStream(path, FileMode.Open))
                using (var reader = System.Xml.XmlReader.Create(stream))
                {
                    logData = (DataLog)xmlSerializer.Deserialize(reader);
                }

                if (logData != null)
                {
                    // The CSV keeps the source file's name and folder but takes the .csv
                    // extension.
                    path = Path.ChangeExtension(path, "csv");

                    using (var writer = new StreamWriter(path, false))
                    {
                        // Writes a byte order mark as the first character so spreadsheet programs
                        // detect the encoding.
                        writer.Write('\uFEFF');
                        logData.WriteCSV(writer);
                    }

                }
                return path;
            }
            catch (Exception e)
            {
                Log.Error("Error writing session CSV " + e.Message);
            }
            return path;
        }

        /// <summary>
        /// Writes a block of label/value header rows, the per-channel alarm settings, a row of
        /// channel labels, a row of units, and then one row per point, with events placed among the
        /// points by date.
        /// </summary>
        public void WriteCSV(StreamWriter wr)
        {

            // Write the header 
            var lineSeparator = CultureInfo.CurrentCulture.TextInfo.ListSeparator;

            wr.Write(Language.ResX.AppResources.Model); wr.Write(lineSeparator); wr.WriteLine(Header.Model);
            wr.Write(Language.ResX.AppResources.SerialNumber); wr.Write(lineSeparator); wr.WriteLine(Header.SerialNumber);
            wr.Write(Language.ResX.AppResources.UserID); wr.Write(lineSeparator); wr.WriteLine(Header.UserID);
            wr.Write(Language.ResX.AppResources.Start); wr.Write(lineSeparator); wr.Write(Header.StartDate.ToString("dd MMM yyyy")); wr.Write(lineSeparator); wr.WriteLine(Header.StartDate.ToString("HH:mm"));
            wr.Write(Language.ResX.AppResources.DatalogInterval); wr.Write(lineSeparator); wr.WriteLine(Header.Interval.ToString("F0"));

            foreach (DatalogAlarms alarms in Header.Alarms)
            {
                // Channel holds the provider's channel index rather than the position in Channels,
                // so the label is found by matching that index.
                wr.Write(Language.ResX.AppResources.Sensor); wr.Write(lineSeparator); wr.WriteLine('\u0022' + Header.Channels.Find(c => c.Channel == alarms.Channel).Label + '\u0022');
                foreach (DatalogAlarmValue alarm in alarms.Alarm)
                {
                    wr.Write(alarm.AlarmType); wr.Write(lineSeparator); wr.Write(alarm.Value); wr.Write(lineSeparator); wr.WriteLine(alarm.Units);
                }
            }
            // Acknowledge and reset modes are written once, taken from the first alarm group only.
            if (Header.Alarms.Count > 0)
            {
                wr.WriteLine(Language.ResX.AppResources.AlarmAck + lineSeparator + Header.Alarms[0].AckMode);
                wr.WriteLine(Language.ResX.AppResources.AlarmReset + lineSeparator + Header.Alarms[0].ResetMode);
            }


            // Column Headers
            wr.Write(Language.ResX.AppResources.Date); wr.Write(lineSeparator); wr.Write(Language.ResX.AppResources.Time);
            for (int j = 0; j < Header.Channels.Count; j++)
            {
                wr.Write(lineSeparator);
                wr.Write('\u0022' + Header.Channels[j].Label + '\u0022');
            }
            wr.WriteLine();

            // Now the units
            wr.Write(lineSeparator);
            for (int j = 0; j < Header.Channels.Count; j++)
            {
                wr.Write(lineSeparator);
                wr.Write('\u0022' + Header.Channels[j].Units + '\u0022');
            }
            wr.Write("");
            wr.WriteLine();

            int iEvent = 0;
            DateTime time = Header.StartDate;

            // Now pump out the points

            for (int i = 0; i < Values.Count; i++)
            {
                time = Values[i].TimeStamp;

                if (iEvent < Events.Count)
                {
                    // Writes every remaining event dated earlier than this point before the
                    // point's row; this relies on Events being in date order, as the loop stops at
                    // the first event that is not earlier.
                    while (iEvent < Events.Count && time > Events[iEvent].Date)
                    {
                        wr.Write(Events[iEvent].Date.ToString("dd MMM yyyy"));
                        wr.Write(lineSeparator);
                        wr.Write(Events[iEvent].Date.ToString("HH:mm:ss"));

                        // A nonzero DetailColumn puts ColumnDetail after that many separators,
                        // then pads to the channel count before the event text.
                        if (Events[iEvent].DetailColumn != 0)
                        {
                            for (int j = 0; j < Events[iEvent].DetailColumn; j++)
                            {
                                wr.Write(lineSeparator);
                            }
                            wr.Write(Events[iEvent].ColumnDetail);
                            for (int j = Events[iEvent].DetailColumn; j < Header.Channels.Count; j++)
                            {
                                wr.Write(lineSeparator);
                            }
                        }
                        else
                        {
                            // With no detail column, one empty cell per channel puts the event
                            // text in the column after the last channel.
                            for (int j = 0; j < Header.Channels.Count; j++)
                            {
                                wr.Write(lineSeparator);
                            }
                        }
                        wr.WriteLine(Events[iEvent].Event + "-" + Events[iEvent].Detail);
                        iEvent++;
                    }
                }
                wr.Write(time.ToString("dd MMM yyyy")); wr.Write(lineSeparator); wr.Write(time.ToString("HH:mm:ss"));

                // Values are written in the order stored in the point, one cell each.
                for (int j = 0; j < Values[i].Values.Count; j++)
                {
                    wr.Write(lineSeparator);
                    wr.Write(Values[i].Values[j].Value);
                }

                wr.WriteLine();

            }
            // Events dated at or after the last point are written after all readings, always in
            // the plain padded form without ColumnDetail.
            while (iEvent < Events.Count)
            {
                wr.Write(Events[iEvent].Date.ToString("dd MMM yyyy"));
                wr.Write(lineSeparator);
                wr.Write(Events[iEvent].Date.ToString("HH:mm:ss"));
                for (int j = 0; j < Header.Channels.Count; j++)
                {
                    wr.Write(lineSeparator);
                }
                wr.WriteLine(Events[iEvent].Event + "-" + Events[iEvent].Detail);
                iEvent++;
            }
        }


        /// <summary>
        /// Serializes without an XML declaration and with the namespace list set to empty,
        /// indented, into a new MemoryStream that the caller receives.
        /// </summary>
        public MemoryStream SerializeToStream()
        {
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces(new XmlQualifiedName[] { XmlQualifiedName.Empty });
            XmlSerializer xmlSerializer = new XmlSerializer(this.GetType());
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.OmitXmlDeclaration = true;
            MemoryStream ms = new MemoryStream();
            using (var writer = System.Xml.XmlWriter.Create(ms, settings))
            {
                xmlSerializer.Serialize(writer, this, ns);
                return ms;
            }
        }

        public void Save(string spath, string serial_number)
        {
            // File name is the serial number followed by the start time as yyyy-MM-dd-HHmmss and
            // the .sess extension.
            string fn = serial_number + StartTime.ToString("yyyy-MM-dd-HHmmss") + ".sess";
            Log.Debug("Saving to " + fn);
            // ISave is resolved at run time through the Xamarin.Forms DependencyService, so the
            // platform implementation decides the final location, which it returns.
            string path = DependencyService.Get<ISave>().Save(fn, spath, "DataLogs", SerializeToStream());
            Log.Debug("Saved to " + path);

        }





        /// <summary>
        /// Clears the readings, the reading counters and the header before copying the provider's
        /// settings; Events is not cleared here.
        /// </summary>
        public void AddHeader(ILogHeaderProvider provider)
        {
            ReadingsSoFar = 0;
            // Create the header
            Header = new DatalogHeader();
            Values = new List<DatalogPoint>();
            _offset = 0;

            Header.Interval = provider.Interval;
            Header.StartDate = provider.StartDate;
            Header.UserID = provider.UserID;
            Header.Model = provider.DeviceName;
            Header.SerialNumber = provider.SerialNumber;
            // Go through all the channels and add them

            DatalogChannelHeader chan;
            string label, units;

            for (int i = 0; i < provider.NumberChannels; i++)
            {
                chan = new DatalogChannelHeader();
                // A channel is recorded only when the provider returns its header, so Channel
                // values may skip indices.
                if (provider.GetChannelHeader(i, out label, out units))
                {
                    chan.Channel = i;
                    chan.Label = label;
                    chan.Units = units;
                    Header.Channels.Add(chan);

                    if (provider.Alarms.HasChannelAlarm(i))
                    {
                        var alarms = new DatalogAlarms();
                        alarms.Channel = i;
                        alarms.AckMode = provider.Alarms.GetAlarmAckMode(i);
                        alarms.ResetMode = provider.Alarms.GetAlarmResetMode(i);
                        string Value;

                        // Checks alarm slots 0 to 4 for the channel and keeps only those that are
                        // set.
                        for (int j = 0; j < 5; j++)
                        {
                            if (provider.Alarms.IsAlarmSet(i, j))
                            {
                                Value = provider.Alarms.GetAlarm(i, j, out units);
                                var value = new DatalogAlarmValue() { Value = Value, Units = units, AlarmType = provider.Alarms.GetAlarmType(i, j) };

                                alarms.Alarm.Add(value);
                            }
                        }
                        // A channel whose alarm check passed but has no set slots adds no alarm
                        // group.
                        if (alarms.Alarm.Count > 0)
                        {
                            Header.Alarms.Add(alarms);
                        }
                    }
                }
            }
        }

        public DatalogHeader Header { get; set; }

        public void AppendEventData(IEventReadingProvider provider)
        {
            for (int i = 0; i < provider.NumberOfEvents; i++)
            {
                // Entries that are not EventLog instances are skipped.
                if (provider.GetLogEntry(i) is EventLog entry)
                    Events.Add(entry);
            }
        }
        public void AppendData(ILogReadingProvider provider)
        {


            string val;
            string units;

            for (int j = 0; j < provider.NumberReadings; j++)
            {
                // Each reading becomes one point; the offset continues from earlier AppendData
                // calls until AddHeader resets it.
                var points = new DatalogPoint() { Offset = _offset, TimeStamp = provider.GetTimeStamp(j) };
                for (int i = 0; i < provider.NumberChannels; i++)
                {

                    // A channel value is added only when the provider supplies it, so a point may
                    // hold fewer values than there are channels.
                    if (provider.GetValue(i, j, out val, out units))
                    {
                        DatalogValue dv = new DatalogValue();
                        dv.Channel = i;
                        dv.Units = units;
                        dv.Value = val;

                        points.Values.Add(dv);
                    }
                }
                Values.Add(points);
                _offset++;
                ReadingsSoFar++;
            }
        }

        public List<DatalogPoint> Values { get; set; }
        public List<EventLog> Events { get; set; }

    }
}
