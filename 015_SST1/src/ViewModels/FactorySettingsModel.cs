/*
 * Backs a factory page that edits three service settings held in the device's Snapshot1 message:
 * the allowed activation time in months and two inhibit flags. The constructor fetches Snapshot1
 * for CommonDevice.Globals.CurrentDevice, and Open calls Refresh, which copies the snapshot's
 * values into the bound properties. A setter writes a changed value back into
 * Snapshot1.ServiceInformation and calls HasSettingChanged only when the new value differs from
 * what the snapshot already holds. Because of that check, the copy made by Refresh does not itself
 * mark any setting as changed. When Snapshot1 is null nothing is written and the label reads
 * empty.
 */
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using CommonDevice;
using CommonDevice.ViewModels;
using Compliance.ViewModels;
using CommonComms;
using ComplianceDebug;
using ComplianceData;
using ComplianceInterfaces;

namespace SST1.ViewModels
{
    public class FactorySettingsModel : BaseViewModel
    {
        IDevice _device;

        public FactorySettingsModel(IDevice device, object container)
        {
            // The device comes from the global current device, and this same reference is what the
            // setters pass to HasSettingChanged.
            _device = CommonDevice.Globals.CurrentDevice;

            Snapshot1 = DeviceIdentification.GetDeviceMessage<CommonComms.Snapshot1>(_device);

        }
        public override void Open(Compliance.Interfaces.IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);
            Refresh();
        }
        List<ActivationTimeOption> _options;
        /// <summary>
        /// Built on first read and then reused; 1, 24 and 36 are the only month counts that Refresh
        /// can match against the device value.
        /// </summary>
        public List<ActivationTimeOption> Options
        {
            get
            {
                if (_options == null)
                {
                    _options = new List<ActivationTimeOption>();
                    _options.Add(new ActivationTimeOption() { ActivationTime = 1, Label="1 "+Language.ResX.AppResources.lmonth});
                    _options.Add(new ActivationTimeOption() { ActivationTime = 24, Label="24 "+Language.ResX.AppResources.months });
                    _options.Add(new ActivationTimeOption() { ActivationTime = 36, Label="36 "+Language.ResX.AppResources.months });
                }
                return _options;
            }
        }
        bool _visible;
        public bool Visible
        {
            get
            {
                return _visible;
            }
            set
            {
                SetProperty(ref _visible, value);
            }
        }

        /// <summary>
        /// Returns an empty string when there is no device or no selected option, for example when
        /// the device reports 12 months, which no option carries.
        /// </summary>
        public string SelectedTimeLabel
        {
            get
            {
                if (_device == null)
                    return "";

                if(SelectedTime==null)
                    return "";

                return SelectedTime.Label;
            }
        }
        bool _ServiceInhibitUse;
        public bool ServiceInhibitUse
        {
            get
            {
                return _ServiceInhibitUse;
            }
            set
            {
                // The snapshot is touched only when SetProperty returns true and a snapshot
                // exists; the inner comparison keeps a value that already matches the device from
                // being flagged as changed.
                if (SetProperty(ref _ServiceInhibitUse, value) && Snapshot1 != null)
                {
                    if (value != Snapshot1.ServiceInformation.ServiceInhibitUse)
                    {
                        Snapshot1.ServiceInformation.ServiceInhibitUse = value;
                        Snapshot1.ServiceInformation.HasSettingChanged(_device);
                    }
                }
            }
        }
        bool _ActivationInhibitUse;
        public bool ActivationInhibitUse
        {
            get
            {
                return _ActivationInhibitUse;
            }
            set
            {
                if (SetProperty(ref _ActivationInhibitUse, value) && Snapshot1 != null)
                {
                    if (value != Snapshot1.ServiceInformation.ActivationInhibitUse)
                    {
                        Snapshot1.ServiceInformation.ActivationInhibitUse = value;
                        Snapshot1.ServiceInformation.HasSettingChanged(_device);
                    }
                }
            }
        }
        ActivationTimeOption _SelectedTime;
        public ActivationTimeOption SelectedTime
        {
            get
            {
                return _SelectedTime;
            }
            set
            {
                // A null selection skips the snapshot write and only raises the label notification
                // below.
                if (SetProperty(ref _SelectedTime, value))
                {
                    if (value != null)
                    {
                        Log.Debug("EntryComplete: Activation time " + SelectedTime.Label.ToString());
                        

                        if(Snapshot1!=null && Snapshot1.ServiceInformation.AllowedActivationTimeMonths!=SelectedTime.ActivationTime)
                        {
                            Snapshot1.ServiceInformation.AllowedActivationTimeMonths = SelectedTime.ActivationTime;
                            Snapshot1.ServiceInformation.HasSettingChanged(_device);
                        }
                    }
                    OnPropertyChanged(nameof(SelectedTimeLabel));
                }
            }
        }
        public void Refresh()
        {
            if (Snapshot1 != null)
            {
                // FirstOrDefault yields null when the device value matches no option, which leaves
                // SelectedTimeLabel empty.
                SelectedTime = Options.FirstOrDefault(f => f.ActivationTime == Snapshot1.ServiceInformation.AllowedActivationTimeMonths);
                ActivationInhibitUse = Snapshot1.ServiceInformation.ActivationInhibitUse;
                this.ServiceInhibitUse = Snapshot1.ServiceInformation.ServiceInhibitUse;
            }

            // An empty property name tells bindings that every property may have changed.
            OnPropertyChanged("");
        }

        public Snapshot1 Snapshot1 { get; set; }
    }
}
