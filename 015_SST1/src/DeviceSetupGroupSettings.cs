/*
 * Defines three setup groups for the SST1 device. Each one sets a localized title in its
 * constructor, builds its own view from the device and a container, and names the message types
 * whose values the group reads and writes. The health and factory groups are flagged for real
 * devices only, and the factory group is also flagged as factory-only.
 */
using System;
using System.Collections.Generic;
using CommonDevice;
using Xamarin.Forms.Xaml;
using Xamarin.Forms;
using Language;
using ComplianceDebug;
using Compliance.Interfaces;
using ComplianceInterfaces;

namespace SST1 
{
    public class FunctionSettings : DeviceSetupGroupBase
    {
        public FunctionSettings()
        {
            Title = Language.ResX.AppResources.Function_settings;
        }

        public override ContentView CreateView(IDevice device, object container)
        {
            return new SST1.Views.FunctionSettingsView(device, container);
        }

        /// <summary>
        /// A new list is built on every read, so a caller that changes the returned list does not
        /// affect later reads.
        /// </summary>
        public override List<Type> SettingMessages
        {
            get
            {
                return new List<Type>()
                {
                    typeof(CommonComms.BumpConfig),
                    typeof(CommonComms.ExpiryConfig),
                    typeof(CommonComms.ComplianceConfig),
                    typeof(CommonComms.UnlockCode),
                    typeof(SST1.Comms.UnitSetting)
                };
            }
        }
    }
	
	public class HealthData : DeviceSetupGroupBase
    {
        public HealthData()
        {
            Title = Language.ResX.AppResources.Healthdata;
        }
        public override bool isVisibleForRealDeviceOnly { get { return true; } }

        public override ContentView CreateView(IDevice device, object container)
        {
            return new SST1.Views.HealthDataView(device, container);
        }
        /// <summary>
        /// The empty list means this group adds no setting messages of its own; its view only
        /// displays data.
        /// </summary>
        public override List<Type> SettingMessages
        {
            get
            {
                return new List<Type>();
            }
        }
    }

    public class FactorySettings : DeviceSetupGroupBase
    {
        public FactorySettings()
        {
            Title = Language.ResX.AppResources.Factory_settings;
        }

        public override ContentView CreateView(IDevice device, object container)
        {
            return new SST1.Views.FactorySettings(device, container);
        }
        /// <summary>
        /// Together with the factory-only flag below, this group is shown only when both conditions
        /// are met.
        /// </summary>
        public override bool isVisibleForRealDeviceOnly { get { return true; } }

        public override bool isVisibleForFactoryOnly { get { return true; } }

        public override List<Type> SettingMessages
        {
            get
            {
                return new List<Type>()
                {
                    typeof(CommonComms.ServiceInformation)
                };
            }
        }
    }

}
