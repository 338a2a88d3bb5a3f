/*
 * Shows a device's identification details (model names, user ID, location, serial number and
 * firmware) for binding, reading them from the device's Snapshot0 message when the page opens.
 * Open fills the four string properties through their setters and then raises one notification
 * covering every property. The UserID and LocationID setters push user edits back into the
 * matching StringResponseMessage and call HasSettingChanged on it. The SerialNumber and Firmware
 * setters only store and notify, so those two values are display only.
 */
using System;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Compliance.Interfaces;
using Compliance.ViewModels;
using ComplianceInterfaces;
using CommonComms;

namespace CommonDevice.ViewModels
{
    public class DeviceIdentificationViewModel : BaseViewModel
    {
        private IDevice _device;

        private string _UserID;
        private string _location;
        private string _SerialNumber;
        private string _Firmware;

        public DeviceIdentificationViewModel(IDevice device, object container)
        {
            _device = device;
        }

        public override void Open(IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);
            // A null device or a device that is not real gets empty strings instead of snapshot
            // data, so the page still opens with blank fields.
            if ((_device != null) && _device.isRealDevice)
            {

                Snapshot0 ssmsg = DeviceIdentification.GetDeviceMessage<Snapshot0>(_device);
                if (ssmsg != null)
                {

                    // Each value falls back to "" when the message part or its Setting is null, so
                    // bound views never receive null.
                    LocationID = ((StringResponseMessage)ssmsg.Location)?.Setting ?? "";
                    SerialNumber = ((StringResponseMessage)ssmsg.SerialNumber)?.Setting ?? "";
                    Firmware = ssmsg.VersionNumbers?.Firmware ?? "";
                    UserID = ((StringResponseMessage)ssmsg.UserID)?.Setting ?? "";
                }
                else
                {
                    LocationID = "";
                    SerialNumber = "";
                    Firmware = "";
                    UserID = "";

                }
            }
            else
            {
                LocationID = "";
                SerialNumber = "";
                Firmware = "";
                UserID = "";

            }
            // An empty property name tells INotifyPropertyChanged listeners that all properties
            // changed, which also refreshes getter-only values such as ModelName, LongModelName
            // and isRealDevice.
            OnPropertyChanged("");
        }

        public string ModelName
        {
            get { return _device.Name; }
        }

        public string LongModelName
        {
            get { return _device.LongName; }
        }

        public bool IsLongNameVisible
        {
            // Trim makes a long name of only spaces count as empty, so it is hidden.
            get { return !string.IsNullOrEmpty(_device.LongName.Trim()); }
        }

        public string UserID
        {
            get { return _UserID; }
            set
            {
                if (SetProperty(ref _UserID, value))
                {
                    // Writes back only for a real device whose snapshot has a UserID part, and
                    // only when the new value differs from that part's Setting; a value Open
                    // copied from a non-null Setting is therefore not sent back to the device.
                    if ((_device != null)&&(_device.isRealDevice) && (DeviceIdentification.GetDeviceMessage<Snapshot0>(_device)?.UserID != null) && (_UserID != ((StringResponseMessage)DeviceIdentification.GetDeviceMessage<Snapshot0>(_device).UserID).Setting))
                    {
                        StringResponseMessage msg = (StringResponseMessage)DeviceIdentification.GetDeviceMessage<Snapshot0>(_device).UserID;
                        msg.ChangeSetting(value);
                        msg.HasSettingChanged(_device);
                    }
                }
            }
        }

        public string LocationID
        {
            get { return _location; }
            set
            {
                if (SetProperty(ref _location, value))
                {
                    // Same write-back rule as UserID, applied to the snapshot's Location part.
                    if ((_device != null)&&(_device.isRealDevice) && (DeviceIdentification.GetDeviceMessage<Snapshot0>(_device)?.Location != null) && (_location != ((StringResponseMessage)DeviceIdentification.GetDeviceMessage<Snapshot0>(_device).Location).Setting))
                    {
                        StringResponseMessage msg = (StringResponseMessage)DeviceIdentification.GetDeviceMessage<Snapshot0>(_device).Location;
                        msg.ChangeSetting(value);
                        msg.HasSettingChanged(_device);
                    }
                }
            }
        }

        /// <summary>
        /// The device's serial number and firmware are never written back: this setter and the
        /// Firmware setter only update the bound value and notify.
        /// </summary>
        public string SerialNumber
        {
            get { return _SerialNumber; }
            set { SetProperty(ref _SerialNumber, value); }
        }

        public string Firmware
        {
            get { return _Firmware; }
            set { SetProperty(ref _Firmware, value); }
        }

        public bool isRealDevice
        {
            get { return _device.isRealDevice; }
        }
    }
}
