/*
 * One device event: a raw uint TimeStamp with a read-only Date, event text, detail and source.
 */
using System;

namespace ComplianceInterfaces
{
    public interface IEventLog
    {
        int DeviceID { get; set; }
        uint TimeStamp { get; set; }
        DateTime Date { get; }
        string Event { get; set; }
        string Detail { get; set; }
        int Source { get; set; }
        int DetailColumn { get; set; }
        string ColumnDetail { get; set; }
    }
}
