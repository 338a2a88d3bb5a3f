/*
 * Readings by channel and offset, as a number or text with units, plus a timestamp per offset.
 */
using System;

namespace ComplianceInterfaces
{
    public interface ILogReadingProvider
    {
        bool GetValue(int channel, int offset, out double value, out string units);
        bool GetValue(int channel, int offset, out string value, out string units);
        int NumberReadings { get; }
        int NumberChannels { get; }
        DateTime GetTimeStamp(int offset);
    }
}
