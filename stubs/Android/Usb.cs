// Stands in for Android.Hardware.Usb: the USB manager with its attach/detach broadcasts, and device connections handing their bytes to a device stand-in.
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;

namespace Android.Hardware.Usb
{
    public enum UsbClass
    {
        PerInterface = 0,
        Comm = 2,
        CdcData = 10,
        VendorSpec = 255,
    }

    public enum UsbAddressing
    {
        Out = 0,
        In = 0x80,
    }

    /// <summary>
    /// The device's side of its bulk endpoints, played by a device stand-in: Out transfers carry the
    /// host's bytes to it, In transfers fill the buffer with its bytes. Returns the byte count, or
    /// -1 on failure or timeout.
    /// </summary>
    public interface IUsbDeviceIo
    {
        int Transfer(UsbAddressing direction, byte[] buffer, int length, int timeout);
    }

    public class UsbEndpoint : Java.Lang.Object
    {
        internal UsbEndpoint(UsbAddressing direction)
        {
            Direction = direction;
        }

        public UsbAddressing Direction { get; }
    }

    public class UsbInterface : Java.Lang.Object
    {
        readonly UsbEndpoint[] _endpoints = { new UsbEndpoint(UsbAddressing.In), new UsbEndpoint(UsbAddressing.Out) };

        internal UsbInterface()
        {
        }

        public int EndpointCount => _endpoints.Length;

        public UsbEndpoint GetEndpoint(int index) => _endpoints[index];
    }

    /// <summary>A USB device with one interface holding a bulk In and a bulk Out endpoint.</summary>
    public class UsbDevice : Java.Lang.Object
    {
        readonly UsbInterface _interface = new UsbInterface();

        public UsbDevice(string deviceName, int vendorId, int productId, UsbClass deviceClass, IUsbDeviceIo io)
        {
            DeviceName = deviceName;
            VendorId = vendorId;
            ProductId = productId;
            DeviceClass = deviceClass;
            Io = io;
        }

        public UsbClass DeviceClass { get; }
        public string DeviceName { get; }
        public int ProductId { get; }
        public int VendorId { get; }

        internal IUsbDeviceIo Io { get; }

        public int InterfaceCount => 1;

        public UsbInterface GetInterface(int index)
        {
            if (index != 0)
                throw new ArgumentOutOfRangeException(nameof(index));
            return _interface;
        }
    }

    public class UsbDeviceConnection : Java.Lang.Object
    {
        readonly UsbDevice _device;
        bool _closed;

        internal UsbDeviceConnection(UsbDevice device)
        {
            _device = device;
        }

        public int BulkTransfer(UsbEndpoint endpoint, byte[] buffer, int length, int timeout)
        {
            if (_closed)
                return -1;
            return _device.Io.Transfer(endpoint.Direction, buffer, length, timeout);
        }

        public void Close()
        {
            _closed = true;
        }
    }

    /// <summary>
    /// The attached devices. A device stand-in plugs in with Attach and out with Detach, which send
    /// the attached and detached broadcasts with the device in ExtraDevice.
    /// </summary>
    public class UsbManager : Java.Lang.Object
    {
        public const string ActionUsbDeviceAttached = "android.hardware.usb.action.USB_DEVICE_ATTACHED";
        public const string ActionUsbDeviceDetached = "android.hardware.usb.action.USB_DEVICE_DETACHED";
        public const string ExtraDevice = "device";

        readonly Dictionary<string, UsbDevice> _devices = new Dictionary<string, UsbDevice>();

        internal UsbManager()
        {
        }

        /// <summary>A copy of the attached devices by name.</summary>
        public IDictionary<string, UsbDevice> DeviceList
        {
            get { lock (_devices) return new Dictionary<string, UsbDevice>(_devices); }
        }

        /// <summary>A connection to the device, or null when it is not attached.</summary>
        public UsbDeviceConnection OpenDevice(UsbDevice device)
        {
            lock (_devices)
            {
                if (!_devices.TryGetValue(device.DeviceName, out var attached) || attached != device)
                    return null;
            }
            return new UsbDeviceConnection(device);
        }

        public void Attach(UsbDevice device)
        {
            lock (_devices) _devices[device.DeviceName] = device;
            Application.Context.SendBroadcast(new Intent { Action = ActionUsbDeviceAttached }.PutExtra(ExtraDevice, device));
        }

        public void Detach(UsbDevice device)
        {
            lock (_devices) _devices.Remove(device.DeviceName);
            Application.Context.SendBroadcast(new Intent { Action = ActionUsbDeviceDetached }.PutExtra(ExtraDevice, device));
        }
    }
}
