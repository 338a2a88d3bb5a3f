using System.Threading.Tasks;
using Android.Content;
using Android.Hardware.Usb;
using ComplianceInterfaces;
using Hoho.Android.UsbSerial.Driver;
using Hoho.Android.UsbSerial.Util;

[assembly: Xamarin.Forms.Dependency(typeof(Compliance.Droid.SerialComms))]
namespace Compliance.Droid
{
    /// <summary>
    /// The USB serial link to the docking unit. MainActivity gives it the UsbManager, and the port
    /// it finds at start and on every USB attach or detach; what the port reads is handed on through
    /// CommBytesReceived.
    /// </summary>
    public class SerialComms : ISerialComms
    {
        const int WriteTimeout = 1000;

        IUsbSerialPort _port;
        SerialInputOutputManager _io;

        public UsbManager usbManager { get; set; }

        /// <summary>
        /// The activity, set by MainActivity.
        /// </summary>
        public Context Context { get; set; }

        public event HandleSerialEvent Arrived;
        public event HandleSerialEvent Departed;
        public event CommBytesReceivedHandler CommBytesReceived;

        public bool IsOpen { get; set; }

        /// <summary>
        /// Setting null closes the open port, as when the unit is unplugged.
        /// </summary>
        public IUsbSerialPort Port
        {
            get { return _port; }
            set
            {
                if (value == null)
                {
                    ClosePort();
                }
                else
                {
                    SetPort(value);
                }
            }
        }

        /// <summary>
        /// A rescan finds the open device again as a new port object; the open link is kept then.
        /// </summary>
        public void SetPort(IUsbSerialPort port)
        {
            if (IsOpen && _port.GetDriver().GetDevice().DeviceName == port.GetDriver().GetDevice().DeviceName && _port.PortNumber == port.PortNumber)
            {
                return;
            }

            ClosePort();
            _io = new SerialInputOutputManager(port) { BaudRate = 115200 };
            _io.DataReceived += Io_DataReceived;
            _io.Open(usbManager);
            _port = port;
            IsOpen = true;
            Arrived?.Invoke();
        }

        void ClosePort()
        {
            _io?.Close();
            _io = null;
            _port = null;
            if (IsOpen)
            {
                IsOpen = false;
                Departed?.Invoke();
            }
        }

        void Io_DataReceived(object sender, SerialDataReceivedArgs e)
        {
            CommBytesReceived?.Invoke(e.Data);
        }

        /// <summary>
        /// Bytes are handed on as they are read, so nothing waits here to be flushed.
        /// </summary>
        public void Flush()
        {
        }

        /// <summary>
        /// False when no port is open or the write does not take every byte.
        /// </summary>
        public Task<bool> Send(byte[] b)
        {
            var port = _port;
            if (!IsOpen || port == null)
            {
                return Task.FromResult(false);
            }
            return Task.Run(() => port.Write(b, WriteTimeout) == b.Length);
        }
    }
}
