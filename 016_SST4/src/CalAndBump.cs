/*
 * Defines the bump and calibration setup group: its title, the view built for a device, and three
 * message types it edits, all of which the SST4 device registers among its setup messages.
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
    public class CalAndBump : DeviceSetupGroupBase
    {
        public CalAndBump()
        {
            Title = AppResources.Bump_and_Calibration;
        }
        public override ContentView CreateView(IDevice device, object container)
        {
            return new Views.BumpAndCalibrationView(device, container);
        }
        public override List<Type> SettingMessages
        {
            get
            {
                return new List<Type>() { typeof(BumpConfig), typeof(ExpiryConfig), typeof(FilterConfig) };
            }
        }
    }
}
