// Stands in for Hoho.Android.UsbSerial.Util: the manager that opens a port and hands on what it reads.
using System;
using System.Threading;
using System.Threading.Tasks;
using Android.Hardware.Usb;
using Hoho.Android.UsbSerial.Driver;

namespace Hoho.Android.UsbSerial.Util
{
    public class SerialDataReceivedArgs : EventArgs
    {
        public SerialDataReceivedArgs(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; }
    }

    /// <summary>
    /// Opens the port's device and reads it on a background task, raising DataReceived with each
    /// read's bytes until Close.
    /// </summary>
    public class SerialInputOutputManager
    {
        const int ReadTimeout = 100;
        readonly IUsbSerialPort _port;
        CancellationTokenSource _cancel;

        public SerialInputOutputManager(IUsbSerialPort port)
        {
            _port = port;
        }

        /// <summary>Kept for the line; the stand-in's devices take bytes at any speed.</summary>
        public int BaudRate { get; set; }

        public event EventHandler<SerialDataReceivedArgs> DataReceived;

        public void Open(UsbManager usbManager)
        {
            if (_cancel != null)
                throw new InvalidOperationException("Already open.");
            _port.Open(usbManager.OpenDevice(_port.GetDriver().GetDevice()));
            var cancel = _cancel = new CancellationTokenSource();
            Task.Run(() =>
            {
                var buffer = new byte[4096];
                while (!cancel.IsCancellationRequested)
                {
                    int count = _port.Read(buffer, ReadTimeout);
                    if (count > 0 && !cancel.IsCancellationRequested)
                    {
                        var data = new byte[count];
                        Array.Copy(buffer, data, count);
                        DataReceived?.Invoke(this, new SerialDataReceivedArgs(data));
                    }
                }
            });
        }

        public void Close()
        {
            _cancel?.Cancel();
            _cancel = null;
            _port.Close();
        }
    }
}
