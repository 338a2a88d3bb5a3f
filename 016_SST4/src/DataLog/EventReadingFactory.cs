/*
 * Decodes one event-log record out of a larger byte buffer and writes its texts into an IEventLog.
 * ProcessEvent copies the 8 bytes at offset, and GetEventReading picks a subclass by the first
 * byte. The resulting object's name, detail line, detail column and column text are then copied
 * across. SensorConfigs must be set before records with codes 2, 4, 7 or 13 arrive, because those
 * subclasses index into it by channel.
 */
using ComplianceInterfaces;
using CommonComms;
using System;
using System.Collections.Generic;

namespace SST4.DataLog
{
    public class EventReadingFactory
    {

        public List<SensorConfig> SensorConfigs { get; set; }

        public void ProcessEvent(byte[] data, int offset, IEventLog eventLog)
        {
            EventReading er = GetEventReading(data, offset);
            eventLog.Event = er.EventAsString;
            eventLog.Detail = er.EventDataAsString;
            eventLog.DetailColumn = er.DetailColumn;
            eventLog.ColumnDetail = er.ColumnDetailAsString;

        }


        private EventReading GetEventReading(byte[] data, int offset)
        {
            byte[] d = new byte[8];
            // Throws if fewer than 8 bytes remain after offset; the copy gives each reading its
            // own record.
            Array.Copy(data, offset, d, 0, 8);

            switch (d[0])
            {
                case 1: return new EventReadingLowBattery(d);
                case 2: return new EventReadingCalibration(d, SensorConfigs);
                case 4: return new EventReadingBump(d, SensorConfigs);
                case 5: return new EventLogCleared(d);
                case 6: return new EventReadingLogConfig(d);
                case 7: return new EventReadingAlarm(d, SensorConfigs);
                case 9: return new EventReadingOff(d);
                case 10: return new EventReadingOn(d);

                case 11: return new EventReadingNFCOn(d);
                case 12: return new EventReadingNFCOff(d);

                case 13: return new EventReadingSensorFault(d, SensorConfigs);

                case 14: return new EventReadingSessionStart(d);
                case 15: return new EventReadingSessionFinish(d);

                case 16: return new EventReadingBumpStart(d);
                case 17: return new EventReadingBumpStop(d);

                case 20: return new EventReadingCalStart(d);
                case 21: return new EventReadingCalStop(d);

                case 22: return new EventUpgrade(d);
                case 23: return new EventWatchdog(d);
                case 25: return new EventHardware(d);
                case 26: return new EventRTC(d);

                // Codes without a case, such as 3 or 8, get the base class, which names the event
                // by its number.
                default: return new EventReading(d);
            }
        }
    }
}
