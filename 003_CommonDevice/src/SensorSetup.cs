/*
 * Defines the sensor settings group. It shows a SensorsSetting view for the device and declares
 * SensorSnapshot as the only message type that the group's settings use.
 */
using System;
using System.Collections.Generic;
using CommonComms;
using CommonDevice.Views;
using ComplianceInterfaces;
using Language.ResX;
using Xamarin.Forms;

namespace CommonDevice
{
	public class SensorSetup : DeviceSetupGroupBase
	{
		public SensorSetup()
		{
			Title = AppResources.Sensor_setting;
		}

		public override ContentView CreateView(IDevice device, object container)
		{
			return (new SensorsSetting(device));
		}

		public override List<Type> SettingMessages
		{
			// A new list is built on every read.
			get { return new List<Type>{typeof(SensorSnapshot)}; }
		}
	}
}
