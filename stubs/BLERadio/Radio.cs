// Stands in for the phone's Bluetooth LE radio (BLEComms.IBLERadio): it hears the peripherals in range, links to one, writes to it and passes on its notifications.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BLEComms;

namespace BLERadio
{
    /// <summary>
    /// A peripheral a device stand-in puts in range: its address, the name and maker data it
    /// advertises, the writes it takes and the notifications it sends.
    /// </summary>
    public interface IPeripheral
    {
        string Address { get; }
        string Name { get; }
        byte[] ManufacturerData { get; }
        void Write(byte[] data);
        event Action<byte[]> Notify;
    }

    /// <summary>
    /// The radio: on at first. Peripherals in range advertise every AdvertisingInterval; a link
    /// drops when its peripheral leaves or the radio is switched off.
    /// </summary>
    public class Radio : IBLERadio
    {
        const int AdvertisingInterval = 100;

        readonly object _lock = new object();
        readonly List<IPeripheral> _inRange = new List<IPeripheral>();
        readonly List<Link> _links = new List<Link>();
        bool _on = true;

        public event Helper.HandleStatusChanged StatusChanged;

        public bool IsOn
        {
            get { lock (_lock) return _on; }
            set
            {
                lock (_lock) _on = value;
                if (!value)
                    Drop(link => true);
                StatusChanged?.Invoke(value);
            }
        }

        /// <summary>
        /// The id the app knows a peripheral by: its address, lower case, after a zero GUID prefix
        /// (the form the pairing screen builds from the detector's BLE address).
        /// </summary>
        public static string Id(IPeripheral peripheral)
        {
            return "00000000-0000-0000-0000-" + peripheral.Address.ToLowerInvariant();
        }

        public void Enter(IPeripheral peripheral)
        {
            lock (_lock) _inRange.Add(peripheral);
        }

        public void Leave(IPeripheral peripheral)
        {
            lock (_lock) _inRange.Remove(peripheral);
            Drop(link => link.Peripheral == peripheral);
        }

        public async Task Scan(Action<BLEAdvertisement> found, TimeSpan time, CancellationToken cancel)
        {
            DateTime end = DateTime.Now + time;
            while (IsOn && !cancel.IsCancellationRequested && DateTime.Now < end)
            {
                List<IPeripheral> heard;
                lock (_lock) heard = _inRange.ToList();
                foreach (var peripheral in heard)
                    found(new BLEAdvertisement { Id = Id(peripheral), Name = peripheral.Name, ManufacturerData = peripheral.ManufacturerData });
                try
                {
                    await Task.Delay(AdvertisingInterval, cancel);
                }
                catch (TaskCanceledException)
                {
                }
            }
        }

        public async Task<IBLELink> Connect(string id, TimeSpan timeout)
        {
            DateTime end = DateTime.Now + timeout;
            while (true)
            {
                lock (_lock)
                {
                    var peripheral = _on ? _inRange.FirstOrDefault(p => Id(p) == id) : null;
                    if (peripheral != null)
                    {
                        var link = new Link(this, peripheral);
                        _links.Add(link);
                        return link;
                    }
                }
                if (DateTime.Now >= end)
                    return null;
                await Task.Delay(AdvertisingInterval);
            }
        }

        void Drop(Func<Link, bool> which)
        {
            List<Link> dropped;
            lock (_lock)
            {
                dropped = _links.Where(which).ToList();
                _links.RemoveAll(link => dropped.Contains(link));
            }
            foreach (var link in dropped)
                link.Drop(true);
        }

        void Remove(Link link)
        {
            lock (_lock) _links.Remove(link);
        }

        /// <summary>
        /// A link to one peripheral. Writes reach it in order on the radio's own thread, and its
        /// notifications come back on that thread, as a radio's callbacks do.
        /// </summary>
        class Link : IBLELink
        {
            readonly Radio _radio;
            readonly object _lock = new object();
            Task _air = Task.CompletedTask;
            bool _up = true;

            public Link(Radio radio, IPeripheral peripheral)
            {
                _radio = radio;
                Peripheral = peripheral;
                Peripheral.Notify += Peripheral_Notify;
            }

            public IPeripheral Peripheral { get; }

            public event Action<byte[]> Notified;
            public event Action Disconnected;

            /// <summary>A write on a dropped link is lost.</summary>
            public void Write(byte[] data)
            {
                lock (_lock)
                {
                    if (_up)
                        _air = _air.ContinueWith(t => Peripheral.Write(data));
                }
            }

            void Peripheral_Notify(byte[] data)
            {
                lock (_lock)
                {
                    if (!_up)
                        return;
                }
                Notified?.Invoke(data);
            }

            public void Disconnect()
            {
                _radio.Remove(this);
                Drop(false);
            }

            public void Drop(bool raise)
            {
                lock (_lock)
                {
                    if (!_up)
                        return;
                    _up = false;
                }
                Peripheral.Notify -= Peripheral_Notify;
                if (raise)
                    Disconnected?.Invoke();
            }
        }
    }
}
