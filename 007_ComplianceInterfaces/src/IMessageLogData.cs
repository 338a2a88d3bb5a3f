/*
 * Contracts for downloaded log data: an ILogSession describes one recorded session and raises
 * SelectionChanged, ILogData gathers a session's readings and header, and ILogHeaderProvider
 * supplies channel labels, units, start time, interval, identity and alarm configuration for that
 * header.
 */
using System.Collections.Generic;

namespace ComplianceInterfaces
{
    public delegate void HandleLogSessionSelectionChanged(ILogSession s);

    public interface ILogSession
    {
        event HandleLogSessionSelectionChanged SelectionChanged;
        bool Selected { get; set; }
        System.DateTime StartDate { get; }
        string StartDateAsString { get; }
        int Session { get; }
        int NumberSavedReadings { get; }
        List<string> SummaryLines { get; }
        bool Downloaded { get; set; }
        bool EventsDownloaded { get; set; }
    }

    public interface ILogData
    {
        ILogSession Session { get; }
        int ReadingsSoFar { get; }
        int TotalReadings { get; }

        /// <summary>
        /// Each call adds readings from a provider; ReadingsSoFar against TotalReadings shows
        /// download progress.
        /// </summary>
        void AppendData(ILogReadingProvider provider);

        void AddHeader(ILogHeaderProvider provider);
        void Save(string device_path, string serial_number);
    }

    public interface ILogHeaderProvider
    {
        bool GetChannelHeader(int channel, out string label, out string units);
        int NumberChannels { get; }
        System.DateTime StartDate { get; }
        double Interval { get; }
        string DeviceName { get; }
        string SerialNumber { get; }
        string UserID { get; }
        IAlarmConfig Alarms { get; }
    }
}
