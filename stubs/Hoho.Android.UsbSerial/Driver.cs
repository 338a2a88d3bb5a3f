// Stands in for Hoho.Android.UsbSerial.Driver: the prober that finds USB-serial chips among the attached devices, and their ports.
using System;
using System.Collections.Generic;
using Android.Hardware.Usb;

namespace Hoho.Android.UsbSerial.Driver
{
    /// <summary>The USB-serial chips known by vendor and product id.</summary>
    public class ProbeTable
    {
        internal readonly HashSet<(int vendorId, int productId)> Products = new HashSet<(int, int)>();
    }

    public class UsbSerialProber
    {
        readonly ProbeTable _table;

        public UsbSerialProber(ProbeTable table)
        {
            _table = table;
        }

        /// <summary>FTDI FT232R, Silicon Labs CP2102 and WCH CH340.</summary>
        public static ProbeTable DefaultProbeTable
        {
            get
            {
                var table = new ProbeTable();
                table.Products.Add((0x0403, 0x6001));
                table.Products.Add((0x10C4, 0xEA60));
                table.Products.Add((0x1A86, 0x7523));
                return table;
            }
        }

        /// <summary>A driver for each attached device whose ids are in the table.</summary>
        internal IList<IUsbSerialDriver> FindAllDrivers(UsbManager usbManager)
        {
            var drivers = new List<IUsbSerialDriver>();
            foreach (var device in usbManager.DeviceList.Values)
            {
                if (_table.Products.Contains((device.VendorId, device.ProductId)))
                    drivers.Add(new SerialDriver(device));
            }
            return drivers;
        }
    }

    public interface IUsbSerialDriver
    {
        UsbDevice Device { get; }
        List<IUsbSerialPort> Ports { get; }
        UsbDevice GetDevice();
    }

    public interface IUsbSerialPort
    {
        int PortNumber { get; }
        IUsbSerialDriver GetDriver();
        void Open(UsbDeviceConnection connection);
        void Close();
        /// <summary>Bytes read into dest within the timeout; 0 when none came.</summary>
        int Read(byte[] dest, int timeoutMillis);
        /// <summary>Bytes written, or -1 on failure.</summary>
        int Write(byte[] src, int timeoutMillis);
    }

    /// <summary>
    /// One driver for all the chips in the table: the chips differ in their setup requests, which
    /// the stand-in's devices do not need; bytes go over the interface's bulk endpoints.
    /// </summary>
    class SerialDriver : IUsbSerialDriver
    {
        public SerialDriver(UsbDevice device)
        {
            Device = device;
            Ports = new List<IUsbSerialPort> { new SerialPort(this, 0) };
        }

        public UsbDevice Device { get; }
        public List<IUsbSerialPort> Ports { get; }
        public UsbDevice GetDevice() => Device;
    }

    class SerialPort : IUsbSerialPort
    {
        readonly SerialDriver _driver;
        UsbDeviceConnection _connection;
        UsbEndpoint _in, _out;

        public SerialPort(SerialDriver driver, int portNumber)
        {
            _driver = driver;
            PortNumber = portNumber;
        }

        public int PortNumber { get; }
        public IUsbSerialDriver GetDriver() => _driver;

        public void Open(UsbDeviceConnection connection)
        {
            if (connection == null)
                throw new InvalidOperationException("No connection to the device.");
            var usbInterface = _driver.Device.GetInterface(0);
            for (int i = 0; i < usbInterface.EndpointCount; i++)
            {
                var endpoint = usbInterface.GetEndpoint(i);
                if (endpoint.Direction == UsbAddressing.In)
                    _in = endpoint;
                else
                    _out = endpoint;
            }
            _connection = connection;
        }

        /// <summary>Reads and writes after this fail, as the connection is closed.</summary>
        public void Close()
        {
            _connection?.Close();
        }

        public int Read(byte[] dest, int timeoutMillis)
        {
            var connection = _connection ?? throw new InvalidOperationException("The port is closed.");
            int count = connection.BulkTransfer(_in, dest, dest.Length, timeoutMillis);
            return count < 0 ? 0 : count;
        }

        public int Write(byte[] src, int timeoutMillis)
        {
            var connection = _connection ?? throw new InvalidOperationException("The port is closed.");
            return connection.BulkTransfer(_out, src, src.Length, timeoutMillis);
        }
    }
}
