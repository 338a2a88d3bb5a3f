/*
 * Setup group for bump test and calibration settings: CreateView builds a BumpAndCalibrationView
 * for the given device and container, and SettingMessages names the bump, expiry and filter
 * message types this group edits, each of which Device also creates in its setup message list.
 */
using System;
using System.Collections.Generic;
using ComplianceInterfaces;
using Xamarin.Forms;
using CommonComms;
using PDMPRO.Views;

namespace PDMPRO
{
    public class CalAndBump : CommonDevice.DeviceSetupGroupBase
    {

        public CalAndBump() : base()
        {
            Title = Language.ResX.AppResources.Bump_and_Calibration;
        }

        public override ContentView CreateView(IDevice device, Object container)
        {
            return new BumpAndCalibrationView(device, container);
        }

        public override List<Type> SettingMessages
        {
            get
            {
                return new List<Type>
                {
                    typeof(BumpConfig),
                    typeof(ExpiryConfig),
                    typeof(FilterConfig)
                };
            }
        }
    }
}
