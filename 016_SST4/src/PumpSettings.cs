/*
 * Defines the pump settings setup group, which edits only PumpConfig and does not restrict itself
 * to real devices, but is shown only for devices whose hasPump is true.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using ComplianceInterfaces;
using Language.ResX;
using CommonComms;
using CommonDevice;
using SST4.Comms;

namespace SST4
{
    public class PumpSettings : DeviceSetupGroupBase
    {
        public PumpSettings()
        {
            Title = AppResources.PumpSettings;
        }

        public override Boolean isVisibleForRealDeviceOnly
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// For the SST4 device hasPump holds only for the Pump model, the same case in which Device
        /// adds PumpConfig to its setup messages.
        /// </summary>
        public override bool isVisibleForModel(IDevice device)
        {
            return device.hasPump;
        }

        public override ContentView CreateView(IDevice device, object container)
        {
            return new Views.PumpSettingsView(device, container);
        }

        public override List<Type> SettingMessages
        {
            get
            {
                return new List<Type>() { typeof(PumpConfig) };
            }
        }
    }
}
