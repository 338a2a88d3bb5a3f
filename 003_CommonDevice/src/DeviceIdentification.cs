using System;
using System.Collections.Generic;
using System.Linq;
using CommonComms;
using CommonDevice.Views;
using ComplianceInterfaces;
using Language.ResX;
using Xamarin.Forms;

namespace CommonDevice
{
	/// <summary>
	/// Setup page showing the model, serial number and firmware and editing the user and location.
	/// Also finds the messages a device holds, as read from the detector or loaded from a file.
	/// </summary>
	public class DeviceIdentification : DeviceSetupGroupBase
	{
		public DeviceIdentification()
		{
			Title = AppResources.Device_identification;
		}

		public override ContentView CreateView(IDevice device, object container)
		{
			return new DeviceIdentificationView(device, container);
		}

		public override List<Type> SettingMessages
		{
			get { return new List<Type> { typeof(Snapshot0) }; }
		}

		/// <summary>
		/// The first message of type T the device holds, or the default (null) when it has none.
		/// </summary>
		public static T GetDeviceMessage<T>(IDevice device)
		{
			if (device?.Messages == null)
			{
				return default(T);
			}
			return device.Messages.OfType<T>().FirstOrDefault();
		}

		public static object GetDeviceMessage(IDevice device, Type type)
		{
			return GetDeviceMessages(device, type).FirstOrDefault();
		}

		/// <summary>
		/// Every message of the given type the device holds, in the order held; empty when none.
		/// </summary>
		public static List<object> GetDeviceMessages(IDevice device, Type type)
		{
			if (device?.Messages == null)
			{
				return new List<object>();
			}
			return device.Messages.Where(f => type.IsInstanceOfType(f)).Cast<object>().ToList();
		}
	}

	/// <summary>
	/// The lookups above in the form device.GetDeviceMessage&lt;T&gt;() and
	/// device.GetSlotCurrentSensor(n).
	/// </summary>
	public static class DeviceMessageExtensions
	{
		public static T GetDeviceMessage<T>(this IDevice device)
		{
			return DeviceIdentification.GetDeviceMessage<T>(device);
		}

		public static SensorConfig GetSlotCurrentSensor(this IDevice device, int sensor_number)
		{
			return SensorHelper.GetSlotCurrentSensor(device, sensor_number);
		}
	}
}
