using System;
using System.Collections.Generic;
using CommonComms;
using CommonDevice.Views;
using ComplianceInterfaces;
using Language.ResX;
using Xamarin.Forms;

namespace CommonDevice
{
	/// <summary>
	/// Setup page of a settings file: its name, description, use for compliance and which sensors
	/// must match. Shown only when editing a file.
	/// </summary>
	public class FileFunctionSetup : DeviceSetupGroupBase
	{
		public FileFunctionSetup()
		{
			Title = AppResources.File_Function;
		}

		public override ContentView CreateView(IDevice device, object container)
		{
			return new FileFunctionView(device, container);
		}

		public override List<Type> SettingMessages
		{
			get { return new List<Type> { typeof(FileFunction) }; }
		}

		public override bool isVisibleForFileOnly
		{
			get { return true; }
		}
	}
}
