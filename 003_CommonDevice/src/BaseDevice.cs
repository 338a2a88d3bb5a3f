using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using CommonComms;
using ComplianceDebug;
using ComplianceInterfaces;
using Xamarin.Forms;

namespace CommonDevice
{
	/// <summary>
	/// Base of every detector model. A model gives its identity, capabilities, sensor slots, setup
	/// pages and message lists; this class keeps the messages read from the detector or loaded from
	/// a settings file, tracks the settings changed since, saves and loads them as an XML settings
	/// file, creates default settings and matches them against a compliance settings file.
	/// </summary>
	public abstract class BaseDevice : IDevice
	{
		/// <summary>
		/// Root element of a settings file. Each saveable message is written inside an element
		/// named by its ElementName, which finds the message again on loading.
		/// </summary>
		const string SettingsElement = "DeviceSettings";

		private IHealthProvider _HealthProvider;

		public BaseDevice()
		{
			Messages = new List<ICommsMessage>();
			Setup = new List<IDeviceSetupGroup>();
			SensorSlots = new List<ISensorSlot>();
			Changes = new List<ISettingChanged>();
		}

		#region Identity and capabilities

		public abstract string Name { get; }
		public abstract string SettingName { get; }
		public abstract string SerialPrefix { get; }
		public abstract int DeviceType { get; }
		public abstract int BaseDeviceType { get; }
		public abstract bool HasBLE { get; }
		public abstract bool HasExtendedAlarms { get; }
		public abstract bool HasModels { get; }
		public abstract bool IsFixedSensor { get; }
		public abstract bool hasHealth { get; }
		public abstract bool hasMaintenance { get; }
		public abstract bool hasPump { get; }
		public abstract bool hasBattery { get; }
		public abstract bool hasPCB { get; }
		public abstract bool hasFilterTest { get; }
		public abstract IDeviceUpgrader Upgrader { get; }
		public abstract IDeviceLogExtractor LogExtractor { get; }

		public virtual int DeviceModel { get; set; }

		public virtual string NameForUpgrade
		{
			get { return Name; }
		}

		/// <summary>
		/// Empty unless a model has a longer name to show beside Name.
		/// </summary>
		public virtual string LongName
		{
			get { return ""; }
		}

		public virtual string ModelName(int model)
		{
			return model.ToString();
		}

		public virtual int NumberOfModels
		{
			get { return 0; }
		}

		public virtual bool canWriteModelNumber
		{
			get { return false; }
		}

		public virtual bool supportedOnEnforcer
		{
			get { return true; }
		}

		/// <summary>
		/// Bit (type - 1) enables alarm type 1 to 6; every type is enabled unless a model says
		/// otherwise.
		/// </summary>
		public virtual int AlarmFilter
		{
			get { return 0xffff; }
		}

		/// <summary>
		/// Bit (type - 1) set means an alarm of that type may be switched off.
		/// </summary>
		public virtual int CanDisableAlarmFilter(ISensorDefinition sensor)
		{
			return 0xffff;
		}

		/// <summary>
		/// The sensor's own default when it lies below the sensor maximum, otherwise unset (0xffff).
		/// </summary>
		public virtual ushort DefaultAlarm(ISensorDefinition sensor, int alarm)
		{
			if (sensor.DefaultAlarms != null && sensor.DefaultAlarms.Length > alarm && sensor.DefaultAlarms[alarm] < sensor.Maximum)
			{
				return sensor.DoubleToValue(sensor.DefaultAlarms[alarm]);
			}
			return 0xffff;
		}

		public string SerialNumber { get; set; }
		public double VersionNumber { get; set; }

		#endregion

		#region Pages, slots and messages

		public List<IDeviceSetupGroup> Setup { get; set; }
		public List<ISensorSlot> SensorSlots { get; set; }

		/// <summary>
		/// The messages read from the detector, or loaded from or created for a settings file.
		/// </summary>
		public List<ICommsMessage> Messages { get; set; }

		public abstract List<ICommsMessage> DeviceSetupMessages { get; }
		public abstract List<ICommsMessage> EventLogMessages { get; }

		public virtual List<ICommsMessage> PostScanMessages
		{
			get { return null; }
		}

		public virtual List<ICommsMessage> MaintenanceMessages
		{
			get { return null; }
		}

		public virtual List<Type> ComplianceCheckMessages
		{
			get { return null; }
		}

		public abstract ICommsMessage GetCommsMessage(DeviceSpecificMessageList message_type);

		public abstract void ProcessEvents();

		/// <summary>
		/// Run once a detector has been read; nothing to do unless a model adds to it.
		/// </summary>
		public virtual void ConnectActions()
		{
		}

		public virtual bool CreateDeviceSpecificMaintenancViews(Compliance.Interfaces.IPageContainer container, StackLayout stack)
		{
			return false;
		}

		/// <summary>
		/// Setting a provider also points it at this device.
		/// </summary>
		public IHealthProvider HealthProvider
		{
			get { return _HealthProvider; }
			set
			{
				_HealthProvider = value;
				if (_HealthProvider != null)
				{
					_HealthProvider.Device = this;
				}
			}
		}

		#endregion

		#region Change tracking

		public List<ISettingChanged> Changes { get; set; }

		public event HandleSettingChanged SettingChanged;

		/// <summary>
		/// Listed once; SettingChanged is raised on every call so that listeners see each edit.
		/// </summary>
		public bool AddChange(ISettingChanged change)
		{
			bool added = !Changes.Contains(change);
			if (added)
			{
				Changes.Add(change);
			}
			SettingChanged?.Invoke(this);
			return added;
		}

		public bool RemoveChange(ISettingChanged change)
		{
			bool removed = Changes.Remove(change);
			SettingChanged?.Invoke(this);
			return removed;
		}

		/// <summary>
		/// The current values become the baseline: each listed setting forgets its old values.
		/// </summary>
		public void ClearChanges()
		{
			foreach (ISettingChanged change in Changes)
			{
				change.ClearChanges();
			}
			Changes.Clear();
			SettingChanged?.Invoke(this);
		}

		#endregion

		#region Settings files

		public string Description { get; set; }
		public string FileName { get; set; }
		public bool isRealDevice { get; set; }
		public IFileIndex FileIndex { get; set; }

		/// <summary>
		/// Replaces the messages with defaults: the file function, one sensor snapshot per pair of
		/// slots and a new message of each setup type, and starts a new file index entry.
		/// </summary>
		public virtual void CreateDefaultSettings()
		{
			Messages = new List<ICommsMessage>();

			FileFunction file_function = new FileFunction();
			file_function.CreateDefault(this, null);
			Messages.Add(file_function);

			for (int i = 0; i < SensorSlots.Count; i += 2)
			{
				SensorSnapshot snapshot = new SensorSnapshot();
				snapshot.CreateDefault(this, i);
				Messages.Add(snapshot);
			}

			foreach (ICommsMessage m in DeviceSetupMessages)
			{
				ICommsMessage message = (ICommsMessage)Activator.CreateInstance(m.GetType());
				if (message is ISaveableSetting)
				{
					(message as ISaveableSetting).CreateDefault(this, null);
				}
				Messages.Add(message);
			}

			Description = "";
			FileName = "";
			FileIndex = new Compliance.Data.FileIndex() { DeviceType = DeviceType };
		}

		/// <summary>
		/// Writes each saveable message inside an element named by its ElementName, under a root
		/// that carries the setting name and description.
		/// </summary>
		public async Task<bool> SaveSettings(string path)
		{
			try
			{
				StringBuilder text = new StringBuilder();
				XmlWriterSettings settings = new XmlWriterSettings() { Indent = true };
				using (XmlWriter xml = XmlWriter.Create(text, settings))
				{
					xml.WriteStartElement(SettingsElement);
					xml.WriteAttributeString("Device", SettingName);
					xml.WriteAttributeString("Description", Description ?? "");
					foreach (ICommsMessage m in Messages)
					{
						if (m is ISaveableSetting)
						{
							ISaveableSetting setting = m as ISaveableSetting;
							xml.WriteStartElement(setting.ElementName);
							setting.Save(xml);
							xml.WriteEndElement();
						}
					}
					xml.WriteEndElement();
				}
				await File.WriteAllTextAsync(path, text.ToString());
				return true;
			}
			catch (Exception ex)
			{
				Log.Error("Failed to save settings to " + path + ": " + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Starts from default settings, then replaces each message whose ElementName is found in
		/// the file with the one its class's static LoadMessage(string, IDevice) reads. False when
		/// the file is missing or cannot be read; the defaults then stay.
		/// </summary>
		public async Task<bool> LoadSettings(IFileIndex path)
		{
			CreateDefaultSettings();
			if (path == null || !File.Exists(path.FullPath))
			{
				return false;
			}
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(await File.ReadAllTextAsync(path.FullPath));
				foreach (XmlNode node in doc.DocumentElement.ChildNodes)
				{
					if (!(node is XmlElement))
					{
						continue;
					}
					int index = Messages.FindIndex(f => (f is ISaveableSetting) && ((f as ISaveableSetting).ElementName == node.Name));
					if (index < 0)
					{
						Log.Debug("Setting " + node.Name + " not used by " + SettingName);
						continue;
					}
					MethodInfo load = Messages[index].GetType().GetMethod("LoadMessage", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(string), typeof(IDevice) }, null);
					if (load == null)
					{
						continue;
					}
					Messages[index] = (ICommsMessage)load.Invoke(null, new object[] { node.InnerXml, this });
				}
				Description = doc.DocumentElement.GetAttribute("Description");
				FileName = path.Name;
				FileIndex = path;
				return true;
			}
			catch (Exception ex)
			{
				Log.Error("Failed to load settings from " + path.FullPath + ": " + ex.Message);
				return false;
			}
		}

		public async Task<string> LoadDescription(string path)
		{
			if (!File.Exists(path))
			{
				return "";
			}
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(await File.ReadAllTextAsync(path));
			return doc.DocumentElement.GetAttribute("Description");
		}

		/// <summary>
		/// Loads the settings file marked for compliance for this device type; false when there is
		/// none.
		/// </summary>
		public async Task<bool> LoadComplianceSettings()
		{
			List<Compliance.Data.FileIndex> files = await Compliance.Data.FileIndex.GetFiles(DeviceType, true);
			if (files.Count == 0)
			{
				return false;
			}
			return await LoadSettings(files[0]);
		}

		#endregion

		#region Compliance

		/// <summary>
		/// The settings of a device that take part in a compliance check, by ElementName: each
		/// message that can be matched, and the sensors of the sensor snapshots.
		/// </summary>
		private static List<ISettingComplianceMatch> ComplianceSettings(IDevice device)
		{
			List<ISettingComplianceMatch> list = new List<ISettingComplianceMatch>();
			foreach (ICommsMessage m in device.Messages)
			{
				if (m is ISettingComplianceMatch)
				{
					list.Add(m as ISettingComplianceMatch);
				}
				else if (m is SensorSnapshot)
				{
					list.Add((m as SensorSnapshot).Sensor0);
					list.Add((m as SensorSnapshot).Sensor1);
				}
			}
			return list.Where(f => f != null).ToList();
		}

		/// <summary>
		/// Pairs each setting of this device with the reference setting of the same type and
		/// ElementName. A sensor takes part only when the reference file's FileFunction marks
		/// it to match (Sensor1Match for sensor 0, ...).
		/// </summary>
		private List<Tuple<ISettingComplianceMatch, ISettingComplianceMatch>> CompliancePairs(IDevice reference_device)
		{
			var pairs = new List<Tuple<ISettingComplianceMatch, ISettingComplianceMatch>>();
			FileFunction file_function = DeviceIdentification.GetDeviceMessage<FileFunction>(reference_device);
			List<ISettingComplianceMatch> references = ComplianceSettings(reference_device);
			foreach (ISettingComplianceMatch setting in ComplianceSettings(this))
			{
				if (setting is SensorConfig)
				{
					PropertyInfo match = typeof(FileFunction).GetProperty("Sensor" + ((setting as SensorConfig).SensorNumber + 1).ToString() + "Match");
					if (file_function == null || match == null || !(bool)match.GetValue(file_function))
					{
						continue;
					}
				}
				ISettingComplianceMatch reference = references.FirstOrDefault(f => (f.GetType() == setting.GetType()) && ((f as ISaveableSetting)?.ElementName == (setting as ISaveableSetting)?.ElementName));
				if (reference != null)
				{
					pairs.Add(Tuple.Create(setting, reference));
				}
			}
			return pairs;
		}

		/// <summary>
		/// Exact_Match when every paired setting matches. A sensor that differs gives its negative
		/// response at once; otherwise settings that differ give the highest response, resolvable
		/// only when each one is.
		/// </summary>
		public ComplianceMatchResponse MatchComplianceSettings(IDevice reference_device)
		{
			ComplianceMatchResponse result = new ComplianceMatchResponse() { Response = ComplianceMatch.Exact_Match, CanResolve = true };
			foreach (var pair in CompliancePairs(reference_device))
			{
				ComplianceMatchResponse r = pair.Item1.DoesMatch(pair.Item2);
				if (r.Response < ComplianceMatch.Exact_Match)
				{
					return r;
				}
				if (r.Response > ComplianceMatch.Exact_Match)
				{
					result.Response = Math.Max(result.Response, r.Response);
					result.CanResolve &= r.CanResolve;
				}
			}
			return result;
		}

		/// <summary>
		/// Copies each paired reference setting across and records it as a change to be written.
		/// </summary>
		public void CopyComplianceSettings(IDevice reference_device)
		{
			foreach (var pair in CompliancePairs(reference_device))
			{
				pair.Item1.CopySetting(pair.Item2);
				(pair.Item1 as ISettingChanged)?.HasSettingChanged(this);
			}
		}

		#endregion
	}
}
