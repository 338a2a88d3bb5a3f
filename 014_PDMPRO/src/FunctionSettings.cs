/*
 * Setup group shown under the function settings title: CreateView supplies a FunctionSettingsView
 * for a device, and SettingMessages names the four message types this group edits, each of which
 * Device also puts in its setup message list.
 */
using System;
using System.Collections.Generic;
using ComplianceInterfaces;
using Xamarin.Forms;
using CommonComms;
using PDMPRO.Views;

namespace PDMPRO
{
    public class FunctionSettings : CommonDevice.DeviceSetupGroupBase
    {

        public FunctionSettings() : base()
        {
            Title = Language.ResX.AppResources.Function_settings;
        }

        public override ContentView CreateView(IDevice device, Object container)
        {
            return new FunctionSettingsView(device, container);
        }

        public override List<Type> SettingMessages
        {
            get
            {
                return new List<Type>
                {
                    typeof(LogConfig),
                    typeof(Indicators),
                    typeof(ActiveCalibration),
                    typeof(ComplianceConfig)
                };
            }
        }
    }
}
