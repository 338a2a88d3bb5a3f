/*
 * Requests and parses pages of 8-byte event records from the device, either across all events or,
 * in the subclass, for one session. Sending builds a small request payload in GetBytes. On the
 * reply, ProcessResponse splits Data into records, keeps those with a usable timestamp, and
 * records where each kept record starts. ProcessEvents then uses those positions to hand the raw
 * bytes to the event reading factory. MoreEventsNeeded decides whether another page is wanted and
 * keeps a running total on the device object.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ComplianceInterfaces;
using CommonComms;
using Compliance.Data;
using ComplianceDebug;

namespace SST4.Comms
{
    /// <summary>
    /// Each event record is 8 bytes; blank records are not counted as events.
    /// </summary>
    public class SST4AllEvents : SendableCommsMessage, IEventReadingProvider, IEventLogMessage
    {
        public SST4AllEvents()
        {
            Command = 0x62;
            Length = 0;
        }

        // The byte offset of the record each entry of Events came from.
        List<int> _record_offsets = new List<int>();

        public List<IEventLog> Events
        {
            get;
            set;
        }

        /// <summary>
        /// Both lists are rebuilt on each successful parse, so an object reused for several pages
        /// holds only the latest page. When the base parse fails, false is returned and the
        /// previous lists are left as they were.
        /// </summary>
        public override bool ProcessResponse()
        {
            if (base.ProcessResponse() )
            {
                // A trailing partial record is dropped by the integer division. For example, a
                // length of 20 gives 2 records.
                int records = Length / 8;
                Events = new List<IEventLog>();
                _record_offsets = new List<int>();
                for(var i = 0; i < records; i++)
                {
                    var evt = PreProcessEntry(i);
                    // Blank slots are skipped.
                    if (evt != null)
                    {
                        Events.Add(evt);
                        // The byte offset is stored, not the record index, because ProcessEvents
                        // passes it straight into Data; record 3 is stored as 24. Adding it next
                        // to Events keeps the two lists aligned by position.
                        _record_offsets.Add(i * 8);
                    }
                }
                NumberOfEvents = Events.Count;
                return true;
            }

            return false;
        }

        /// <summary>
        /// The argument is a position in Events, counted after blank records were dropped; any
        /// position at or past the count gives null.
        /// </summary>
        public IEventLog GetLogEntry(int offset)
        {
            if (offset < Events.Count)
            {
                return Events[offset];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Turns a record index into a byte offset; the 4-byte timestamp starts at the record's
        /// second byte, so record 2 reads bytes 17 to 20. A timestamp of 0 or 0xffffffff marks the
        /// slot as blank.
        /// </summary>
        IEventLog PreProcessEntry(int offset)
        {
            var entry = new EventLog();
            entry.Source = 1;

            offset *= 8;
            entry.TimeStamp = BitConverter.ToUInt32(Data, offset + 1);

            if (entry.TimeStamp == 0 || entry.TimeStamp == 0xffffffff)
            {
                return null;
            }

            return entry;
        }

        /// <summary>
        /// Call after ProcessResponse: each kept event goes to the factory with the raw Data and
        /// its record's byte offset.
        /// </summary>
        public void ProcessEvents(List<SensorConfig> sensorConfigs)
        {
            var factory = new DataLog.EventReadingFactory();
            factory.SensorConfigs = sensorConfigs;
            for (int i = 0; i < Events.Count; i++)
            {
                factory.ProcessEvent(Data, _record_offsets[i], Events[i]);
            }
        }

        public int NumberOfEvents { get; set; }

        public ushort Offset { get; set; }

        /// <summary>
        /// A request's payload is only Offset, as 2 bytes in the platform's byte order; replies and
        /// raw sends use the base class.
        /// </summary>
        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            if (Sending && !SendRaw)
            {
                Data = new byte[2];
                Length = 2;
                Array.Copy(BitConverter.GetBytes(Offset), 0, Data, 0, 2);

                return DoGetBytes(route, Data, no_pin);
            }
            else
            {
                return base.GetBytes(route, no_pin);
            }
        }

        public ushort EventsPerMessage
        {
            get
            {
                return 8;
            }
        }

        /// <summary>
        /// Paging stops on an empty page, once the device's running total reaches 100, or when the
        /// page's last kept event is older than LastDeviceEventTime. A request at Offset 0 resets
        /// the total, so with 8 events a page the total hits 104 on the thirteenth page.
        /// </summary>
        public bool MoreEventsNeeded(IDevice device)
        {
            var dev = device as Device;

            if (NumberOfEvents == 0)
            {
                Log.Debug("Finished fetching events as none returned on last call");
                return false;
            }

            if (Offset == 0)
            {
                dev.TotalEvents = 0;
            }

            dev.TotalEvents += NumberOfEvents;

            if (dev.TotalEvents >= 100)
            {
                Log.Debug("Finished fetching events as got 100");
                return false;
            }

            if (Events[Events.Count - 1].TimeStamp < dev.LastDeviceEventTime)
            {
                Log.Debug("Finished fetching events as now older than last stored");
                return false;
            }

            Log.Debug("Fetch another page of events please");
            return true;
        }
    
    }

    public class SST4SessionEvents : SST4AllEvents
    {
        public SST4SessionEvents()
        {
            Command = 0x63;
            Length = 0;
        }

        public override bool ProcessResponse()
        {
            return base.ProcessResponse();
        }

        public ushort SessionNumber { get; set; }

        public SST4SessionData Session { get; set; }

        /// <summary>
        /// Session must be set first; its SensorConfig is what the factory receives.
        /// </summary>
        public void ProcessEvents()
        {
            ProcessEvents(Session.SensorConfig);
        }


        /// <summary>
        /// Payload is 4 bytes: SessionNumber in bytes 0 and 1, then Offset in bytes 2 and 3.
        /// </summary>
        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            if (Sending && !SendRaw)
            {
                Data = new byte[4];
                Length = 4;
                Array.Copy(BitConverter.GetBytes(SessionNumber), 0, Data, 0, 2);
                Array.Copy(BitConverter.GetBytes(Offset), 0, Data, 2, 2);

                return DoGetBytes(route, Data, no_pin);
            }
            else
            {
                return base.GetBytes(route, no_pin);
            }
        }
    }
}
