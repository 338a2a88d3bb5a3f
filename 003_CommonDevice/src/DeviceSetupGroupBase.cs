using System;
using System.Collections.Generic;
using ComplianceInterfaces;
using Xamarin.Forms;

namespace CommonDevice
{
	/// <summary>
	/// Base of every settings page: a title and image for the group header, the view that edits the
	/// settings and the message types it edits. Pages are shown for real devices and files alike,
	/// for every model and every access level unless a page says otherwise.
	/// </summary>
	public abstract class DeviceSetupGroupBase : IDeviceSetupGroup
	{
		public string Title { get; set; }
		public ImageSource Image { get; set; }

		public abstract ContentView CreateView(IDevice device, object container);

		public abstract List<Type> SettingMessages { get; }

		public virtual bool isVisibleForRealDeviceOnly
		{
			get { return false; }
		}

		public virtual bool isVisibleForFileOnly
		{
			get { return false; }
		}

		public virtual bool isVisibleForFactoryOnly
		{
			get { return false; }
		}

		public virtual bool isVisibleForModel(IDevice device)
		{
			return true;
		}
	}
}
