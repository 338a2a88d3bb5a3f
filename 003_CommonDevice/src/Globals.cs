namespace CommonDevice
{
	using System;
	using System.Threading.Tasks;
	using CommonComms;
	using ComplianceDebug;
	using ComplianceInterfaces;
	using Compliance.Data;
	using Language;

	/// <summary>
	/// Globals.
	/// </summary>
	public class Globals 
	{
		/// <summary>
		/// One device is shared process-wide; GasTestOperation message builders read it.
		/// </summary>
		private static ComplianceInterfaces.IDevice _CurrentDevice;

		/// <summary>
		/// Gets the current device. Do not use for getting any communications messages.
		/// Use the .Cache or .GetCurrentCache
		/// </summary>
		/// <value>The current device.</value>
		public static ComplianceInterfaces.IDevice CurrentDevice
		{
			get
			{
				return _CurrentDevice;
			}
		}
		/// <summary>
		/// Sets the current device.
		/// </summary>
		/// <returns>The current device.</returns>
		/// <param name="value">Value.</param>
		public static async Task SetCurrentDevice(ComplianceInterfaces.IDevice value)
		{
			// The device is stored before the scan is recorded, so readers see it even while the
			// await is pending or if it throws. Only real devices are recorded, stamped with local
			// time.
			_CurrentDevice = value;
			if ((_CurrentDevice != null) && _CurrentDevice.isRealDevice)
			{
				await Compliance.Data.Device.DeviceScanned(_CurrentDevice, DateTime.Now.ToTimeStamp());
			}
		}

		/// <summary>
		/// Gets or sets the current gas test.
		/// </summary>
		/// <value>The current gas test.</value>
		public static GasTestOperation CurrentGasTest { get; set; }
    }
}
