/*
 * Defines the health data setup group, which builds a health view for a device and reports itself
 * visible only for a real device.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using ComplianceInterfaces;
using Language.ResX;
using CommonComms;
using CommonDevice;

namespace SST4
{
    public class HealthData : DeviceSetupGroupBase
    {
        public HealthData()
        {
            Title = AppResources.Healthdata;
        }

        public override Boolean isVisibleForRealDeviceOnly
        {
            get
            {
                return true;
            }
        }

        public override ContentView CreateView(IDevice device, object container)
        {
            return new Views.HealthDataView(device, container);
        }

        public override List<Type> SettingMessages
        {
            get
            {
                // An empty list ties no message type to this group, unlike the other SST4 setup
                // groups.
                return new List<Type>() { };
            }
        }
    }
}
