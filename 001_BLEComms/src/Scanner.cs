using System;
using System.Linq;
using System.Threading;
using Compliance.Data;
using ComplianceInterfaces;
using Xamarin.Forms;

namespace BLEComms
{
    public class Scanner
    {
        const int SCAN_SECONDS = 10;

        CancellationTokenSource _cancel;

        public Scanner()
        {
        }

        /// <summary>
        /// Scans for SCAN_SECONDS, or until StopScan: each detector heard goes to resultHandler's
        /// ScanResult, then ScanDone follows once. Throws when there is no radio.
        /// </summary>
        public void ScanNow(object resultHandler)
        {
            IScanResultHandler handler = (IScanResultHandler)resultHandler;
            IBLERadio radio = DependencyService.Get<IBLERadio>();
            StopScan();
            _cancel = new CancellationTokenSource();
            radio.Scan(a => Found(handler, a), TimeSpan.FromSeconds(SCAN_SECONDS), _cancel.Token).ContinueWith(t => handler.ScanDone());
        }

        /// <summary>
        /// Only detectors are reported: the maker data holds the device type word (as DeviceType
        /// reads it), and the device factory names the model.
        /// </summary>
        void Found(IScanResultHandler handler, BLEAdvertisement advert)
        {
            if (advert.ManufacturerData == null || advert.ManufacturerData.Length < 2)
            {
                return;
            }
            int type = BitConverter.ToUInt16(advert.ManufacturerData, 0);
            IDevice d = DeviceFactory.Factory.Instance.Devices.FirstOrDefault(f => f.DeviceType == type && f.HasBLE);
            if (d != null)
            {
                handler.ScanResult(new BLEDevice { ConnectionId = advert.Id, Name = advert.Name, DeviceType = d.DeviceType, DeviceName = d.Name });
            }
        }

        public void StopScan()
        {
            _cancel?.Cancel();
        }
    }

    /// <summary>
    /// ScanResult is called per device found, ScanDone once at the end.
    /// </summary>
    public interface IScanResultHandler
    {
        void ScanResult(BLEDevice device);
        void ScanDone();
    }
}
