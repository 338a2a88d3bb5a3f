/*
 * Defines the function settings setup group, which sets its title, builds its view for a device
 * and container, and lists six message types to edit; the SST4 device constructor registers an
 * instance of each of those types.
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
    public class FunctionSettings : DeviceSetupGroupBase
    {
        public FunctionSettings()
        {
            Title = AppResources.Function_settings;
        }
        
        public override ContentView CreateView(IDevice device, object container)
        {
            return new Views.FunctionSettingsView(device, container);
        }

        public override List<Type> SettingMessages
        {
            get
            {
                return new List<Type>() { typeof(LogConfig), typeof(Indicators), typeof(ComplianceConfig), typeof(UnlockCode), typeof(Comms.FunctionSettings), typeof(Comms.UserSettings) };
            }
        }
    }
}
