/*
 * Holds the logging configuration exchanged with command 0x14 as a 12-byte payload. The payload
 * carries the log interval, event and interval sector limits, full-buffer modes for log and
 * events, and a low-battery threshold and hysteresis in millivolts. ProcessResponse decodes a
 * reply into the backing fields and clears tracking, and GetBytes writes the same layout from the
 * properties when sending. Only Interval and LogFullMode record their prior value, and
 * HasSettingChanged, NewValue and OldValue report on those two alone. Save and LoadMessage
 * round-trip the object through XML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace CommonComms
{
	public class LogConfig : SendableCommsMessage, ComplianceInterfaces.ISettingChanged, ComplianceInterfaces.ISaveableSetting
	{
		UInt16? _old_interval;
		UInt16 _interval;
		UInt16 _MaximumIntervalSectors;
		UInt16 _MaximumEventSectors;
		FullMode _LogFullMode;
		FullMode _EventFullMode;
		UInt16 _LowBatteryVoltage_mV;
		UInt16 _LowBatteryHysteresis_mV;

		/// <summary>
		/// Previous LogFullMode, set by its first differing assignment after ClearChanges;
		/// EventFullMode has no such tracking.
		/// </summary>
		FullMode? _old_wrap_mode;

		public LogConfig () : base()
		{
			Command = 0x14;

			// Length 12 covers three 16-bit values, two mode bytes, then two more 16-bit values.
			Length = 12;
		}


		#region ISettingChanged implementation

		public void ClearChanges ()
		{
			_old_interval = null;
			_old_wrap_mode = null;
		}

		#endregion



		/// <summary>
		/// Defaults go into the backing fields directly, then tracking is cleared so they count as
		/// unchanged.
		/// </summary>
		public void CreateDefault(ComplianceInterfaces.IDevice device, object data)
		{
			_interval = 5;
			_MaximumEventSectors = 410;
			_MaximumIntervalSectors = 3500;
			_LogFullMode = FullMode.Wrap;
			_EventFullMode = FullMode.Wrap;
			_LowBatteryHysteresis_mV = 100;
			_LowBatteryVoltage_mV = 3500;
			ClearChanges();
		}

		public override bool ProcessResponse ()
		{
			if (base.ProcessResponse()) 
			{
				int index = 0;

				_interval = BitConverter.ToUInt16(Data, index);
				index += 2;

				// Event sectors come before interval sectors in the payload, the reverse of the
				// field declaration order; GetBytes writes them in the same order.
				_MaximumEventSectors = BitConverter.ToUInt16(Data, index);
				index += 2;

				_MaximumIntervalSectors = BitConverter.ToUInt16(Data, index);
				index += 2;

				// Only a byte of exactly 1 means Stop; any other value, including 0, is read as
				// Wrap.
				if (Data[index] == 1)
				{
					_LogFullMode = FullMode.Stop;
				}
				else
				{
					_LogFullMode = FullMode.Wrap;
				}
				index++;

				if (Data[index] == 1)
				{
					_EventFullMode = FullMode.Stop;
				}
				else
				{
					_EventFullMode = FullMode.Wrap;
				}
				index++;

				_LowBatteryVoltage_mV = BitConverter.ToUInt16(Data, index);
				index += 2;

				_LowBatteryHysteresis_mV = BitConverter.ToUInt16(Data, index);
				index += 2;

				ClearChanges();

				ComplianceDebug.Log.Debug ("Tapped LogConfig: Interval:" + Interval.ToString() + " LogFullMode: " + _LogFullMode.ToString(), "ProcessResponse");

				return (true);
			}
			else
			{
				return (false);
			}
		}

		public override byte[] GetBytes(ComplianceInterfaces.CommsChannel route, bool no_pin = false)
		{
			if (Sending && !SendRaw)
			{
				Data = new byte[12];
				int index = 0;

				// BitConverter.GetBytes on a UInt16 yields two bytes, so each copy fills exactly
				// its two-byte slot; for example, Interval 5 occupies offsets 0 and 1.
				Array.Copy (BitConverter.GetBytes (Interval), 0, Data, index, 2);
				index += 2;

				Array.Copy (BitConverter.GetBytes (MaximumEventSectors), 0, Data, index, 2);
				index += 2;

				Array.Copy (BitConverter.GetBytes (MaximumIntervalSectors), 0, Data, index, 2);
				index += 2;

				// Wrap is written as 0 and Stop as 1, the inverse of the test in ProcessResponse.
				Data[index] = (LogFullMode == FullMode.Wrap ? (byte)0 : (byte)1);
				index++;

				Data[index] = (EventFullMode == FullMode.Wrap ? (byte)0 : (byte)1);
				index++;

				Array.Copy (BitConverter.GetBytes (LowBatteryVoltage_mV), 0, Data, index, 2);
				index += 2;

				Array.Copy (BitConverter.GetBytes (LowBatteryHysteresis_mV), 0, Data, index, 2);
				index += 2;

				return (DoGetBytes (route, Data, no_pin));
			}
			else
			{
				return (base.GetBytes(route, no_pin));
			}
		}


		public UInt16 Interval
		{
			get { return (_interval); }
			set
			{
				// The first differing assignment after ClearChanges saves the prior interval;
				// later ones keep it, so OldValue shows the value from before all edits.
				if (_old_interval == null)
				{
					if (_interval != value)
					{
						_old_interval = _interval;
					}
				}

				_interval = value; 
			}
		}

		public UInt16 MaximumIntervalSectors
		{
			get { return (_MaximumIntervalSectors); }
			set
			{
				_MaximumIntervalSectors = value;
			}
		}

		public UInt16 MaximumEventSectors
		{
			get { return (_MaximumEventSectors); }
			set
			{
				_MaximumEventSectors = value;
			}
		}

		public FullMode LogFullMode
		{
			get { return (_LogFullMode); }
			set
			{
				if (_old_wrap_mode == null)
				{
					if (_LogFullMode != value)
					{
						_old_wrap_mode = _LogFullMode;
					}
				}

				_LogFullMode = value; 
			}
		}

		public FullMode EventFullMode
		{
			get { return (_EventFullMode); }
			set
			{
				_EventFullMode = value; 
			}
		}

		public UInt16 LowBatteryVoltage_mV
		{
			get { return (_LowBatteryVoltage_mV); }
			set
			{
				_LowBatteryVoltage_mV = value; 
			}
		}

		public UInt16 LowBatteryHysteresis_mV
		{
			get { return (_LowBatteryHysteresis_mV); }
			set
			{
				_LowBatteryHysteresis_mV = value; 
			}
		}

		/// <summary>
		/// Lists the current interval and full mode for each of the two tracked settings whose old
		/// value is set.
		/// </summary>
		[XmlIgnore]
		public List<string> NewValue
		{
			get 
			{ 
				List<string> result = new List<string>();

				if (_old_interval != null)
				{
					result.Add (Language.ResX.AppResources.DatalogInterval + " " + _interval.ToString() + Language.ResX.AppResources.sec);
				}

				if (_old_wrap_mode != null)
				{
					result.Add (Language.ResX.AppResources.DatalogFullAction + " " + _LogFullMode.ToString());
				}

				return (result); 
			}
		}

		[XmlIgnore]
		public List<string> OldValue
		{
			get 
			{ 
				List<string> result = new List<string>();

				if (_old_interval != null)
				{
					result.Add (Language.ResX.AppResources.DatalogInterval + " " + _old_interval.Value.ToString() + Language.ResX.AppResources.sec);
				}

				if (_old_wrap_mode != null)
				{
					result.Add (Language.ResX.AppResources.DatalogFullAction + " " + _old_wrap_mode.Value.ToString());
				}

				return (result); 
			}
		}

		#region ISettingChanged implementation

		/// <summary>
		/// A setting counts as changed only when its old value is set and differs from the current
		/// one; equal ones are reset to null. For example, Interval 5 -&gt; 10 -&gt; 5 leaves no
		/// change and, with LogFullMode unchanged, calls RemoveChange on the device.
		/// </summary>
		public bool HasSettingChanged (ComplianceInterfaces.IDevice device)
		{
			int count = 0;

			if (_old_interval.GetValueOrDefault(_interval) == _interval)
			{
				_old_interval = null;
			}
			else
			{
				++count;
			}

			if (_old_wrap_mode.GetValueOrDefault(_LogFullMode) == _LogFullMode)
			{
				_old_wrap_mode = null;
			}
			else
			{
				++count;
			}

			if (count >0)
			{
				device.AddChange(this);
			}
			else
			{
				device.RemoveChange(this);
			}
			return (count >0);
		}

		public string SettingUID
		{
			get
			{
				return ("LogConfig");
			}
		}

		public string ElementName
		{
			get { return ("LogConfig"); }
		}


		public void Save (System.Xml.XmlWriter xml)
		{
			xml.WriteRaw(this.SerializeToString());
		}



		#endregion

		#region Static Methods

		public static LogConfig LoadMessage(string content,ComplianceInterfaces.IDevice device)
		{
			using (TextReader reader = new StringReader(content))
			{
				// XmlSerializer assigns public properties through their setters, which records old
				// values, so ClearChanges runs before the object is returned.
				XmlSerializer serializer = new XmlSerializer(typeof(LogConfig));
				LogConfig result = (LogConfig)serializer.Deserialize(reader);
				result.ClearChanges();

				return (result);
			}
		}
		#endregion
	}
}
