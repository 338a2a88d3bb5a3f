// Stands in for Hoho.Android.UsbSerial.Extensions: the prober's search run off the calling thread.
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.Hardware.Usb;
using Hoho.Android.UsbSerial.Driver;

namespace Hoho.Android.UsbSerial.Extensions
{
    public static class UsbSerialProberExtensions
    {
        public static Task<IList<IUsbSerialDriver>> FindAllDriversAsync(this UsbSerialProber prober, UsbManager usbManager)
        {
            return Task.Run(() => prober.FindAllDrivers(usbManager));
        }
    }
}
