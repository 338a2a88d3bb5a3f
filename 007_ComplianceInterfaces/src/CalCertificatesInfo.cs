/*
 * Describes one saved calibration certificate file for selection in a list: the path constructor
 * derives serial number and timestamp from the file name, and setting Selected notifies an
 * optional listener.
 */
using System;
using System.Globalization;
using System.IO;

namespace ComplianceInterfaces
{
    public class CalCertificatesInfo
    {
        public CalCertificatesInfo()
        {
        }

        public CalCertificatesInfo(IDevice device, string device_name, string file)
        {
            FilePath = file;

            // Uses the last path segment cut at its first dot, which must end in the serial number
            // and a 17-character yyyy-MM-dd-HHmmss stamp; a missing dot, short name or bad stamp
            // throws.
            string[] p = file.Split(new char[] { Path.DirectorySeparatorChar });
            string name = p[p.Length - 1];
            int extptr = name.IndexOf('.');
            name = name.Substring(0, extptr);
            var date_string = name.Substring(name.Length - 17, 17);
            SerialNumber = name.Substring(0, name.IndexOf(date_string));
            Date = DateTime.ParseExact(date_string, "yyyy-MM-dd-HHmmss", CultureInfo.InvariantCulture);
            DeviceName = device_name;
            this.Device = device;
        }

        public bool FromList { get; set; }

        public DateTime Date { get; set; }
        public string DeviceName { get; set; }
        public string SerialNumber { get; set; }
        public string FilePath { get; set; }
        public IDevice Device { get; set; }
        public IFileSelectedListener Listener { get; set; }

        private bool _Selected;
        public bool Selected
        {
            get { return _Selected; }
            set
            {
                // The listener is told on every assignment, even when the value is unchanged.
                _Selected = value;
                if (Listener != null)
                {
                    Listener.FileSelectionChanged(this, _Selected);
                }
            }
        }

    }
}
