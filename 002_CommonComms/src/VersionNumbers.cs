/*
 * Requests firmware and bootloader versions with an empty request payload and splits the text
 * reply at commas into the two version strings, exposing the firmware one as a number. The file
 * also declares the alarm-type and full-mode enumerations.
 */
using System;
using System.Globalization;
using ComplianceDebug;
using ComplianceInterfaces;

namespace CommonComms
{
    public class VersionNumbers : CommsMessage, IAlsoEnforcerMessage
    {
        public VersionNumbers()
        {
            Command = 9;
            Length = 11;
        }

        /// <summary>
        /// Current firmware version
        /// </summary>
        public string Firmware { get; set; }

        /// <summary>
        /// Current bootloader version
        /// </summary>
        public string Bootloader { get; set; }

        public double FirmwareVersion
        {
            get
            {
                // Parses with the invariant culture so a dot is always the decimal separator; text
                // that fails to parse, such as "1.2.3" or null, gives 0.
                if (double.TryParse(Firmware, NumberStyles.Any, CultureInfo.InvariantCulture, out double res))
                    return res;
                return 0;
            }
        }

        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {
                // A reply of "3.1,2.0" gives Firmware "3.1" and Bootloader "2.0"; with no comma in
                // the reply, Bootloader is empty.
                var versions = StringExtensions.ByteToString(Data, 0, Data?.Length ?? 0).Split(',');
                Firmware = versions.Length > 0 ? versions[0] : string.Empty;
                Bootloader = versions.Length > 1 ? versions[1] : string.Empty;
                Log.Debug("Tapped Versions " + Firmware + "," + Bootloader);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the request bytes
        /// </summary>
        /// <returns>A byte array.</returns>
        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            // Passing null data sends the command with no payload.
            return DoGetBytes(route, null, no_pin);
        }

        public override string ResponseAsString
        {
            get
            {
                return base.ResponseAsString + Environment.NewLine + "Firmware: " + Firmware + Environment.NewLine + "Bootloader: " + Bootloader;
            }
        }

    }

    public enum AlarmTypes
    {
        None = 0,
        STEL = 1,
        TWA = 2,
        Low = 3,
        High = 4,
        LowLow = 5,
        HighHigh = 6,
        NA = 7
    }

    public enum FullMode
    {
        Wrap = 0,
        Stop = 1
    }
}
