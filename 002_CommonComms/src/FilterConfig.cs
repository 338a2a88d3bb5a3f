using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using ComplianceInterfaces;
using Language.ResX;
using ComplianceDebug;
using System.IO;
using System.Xml;

namespace CommonComms
{
	// FilterConfig.cs calls the filter config command and sets up the XML fields.

	public class FilterConfig : SendableCommsMessage, ISettingChanged, ISaveableSetting
	{
		// For setting changed detection. If there's a new value, we copy the old value here, and new value is put in the main variable. They can then be compared and when they're the same, we can assume it's the same.
		private byte? _old_Enables;								// Sensor enables in the FilterConfig message.
		private byte _Enables;

		/// <summary>
		/// Each of these per-sensor arrays is sized to NumberSensors. They are recreated by
		/// ClearChanges, so it must run after NumberSensors is set.
		/// </summary>
		private bool?[] OldEnableBits;				// Sensor enables in an unpacked array that's easier to access. This array has a new value if any EnableBit is true. If false,
													// there are no enable changes.

		private ushort?[] OldSensors; 				// These arrays are for the filter test values for each sensor. These are used to detect changed or not, and to contain the new values.
		private string[] ValueAsString;				// Same as Sensors but only contains a new value if there's an actual change.
		private string[] OldValueAsString;			// The old value of ValueAsString for setting change detection.

		private byte? _old_MaximumTime;				// A top-level parameter of the FilterConfig message for setting change detection.
		private byte _MaximumTime;					

		// Constructor.

		public FilterConfig()
		{
			Command = 0x10;
			// The payload is one Enables byte, one MaximumTime byte, and a two-byte value per
			// sensor. For 8 sensors that is 2 + 16 = 18.
			Length = 18;											// 2 + 2 * 8 sensors
		}
			
		/// <summary>
		/// Clears the change flags.
		/// </summary>
		public void ClearChanges()
		{
			_old_Enables = null;
			_old_MaximumTime = null;
			OldSensors = new ushort?[NumberSensors];
			OldEnableBits = new bool?[NumberSensors];
			OldValueAsString = new string[NumberSensors];
			_old_MaximumTime = null;
		}

		/// <summary>
		/// Creates the defaults for this message. Only called when a device is first setup with these settings.
		/// </summary>
		public void CreateDefault(IDevice device, object data)
		{
			// Each sensor takes one bit in this byte, so at most 8 sensors can be represented.
			_Enables = 0xff;								// There are 8 filter tests. Compliance checks them all. 8 bits.
			NumberSensors = device.SensorSlots.Count;
			// The unpacked bools must agree with the bits of _Enables, and all of them start true
			// to match 0xff.
			EnableBits = new bool[NumberSensors];			// True for each to be a filter test included in filter tests. Unpacks from Enables.
			Sensors = new ushort[NumberSensors];			// The filter test value for each sensor.
			ValueAsString = new string[NumberSensors];
			OldValueAsString = new string[NumberSensors];

			for (int i = 0; i < NumberSensors; i++) 
			{
				EnableBits[i] = true;
				Sensors[i] = 0;
			}
			_MaximumTime = 30;
			ClearChanges();
		}

		/// <summary>
		/// Number of sensors on this device.
		/// </summary>
		public int NumberSensors { get; set; }	 

		/// <summary>
		/// Packed filter test enables, one bit per sensor.
		/// </summary>
		public byte Enables
		{
			get
			{
				return _Enables;
			}
			set
			{
				if (_old_Enables == null && _Enables != value) 
				{
					_old_Enables = _Enables;
				}

				_Enables = value;
			}
		}

		/// <summary>
		/// Array index is a filter, True means it's included in compliance checking.
		/// </summary>
		public bool[] EnableBits { get; set; }

		/// <summary>
		/// Gets the enable for the specified sensor.
		/// </summary>
		public bool GetEnable(int sensor)
		{
			// An index at or beyond NumberSensors reads as disabled instead of throwing. A
			// negative index is not guarded.
			return sensor < NumberSensors ? EnableBits [sensor] : false;
		}

		/// <summary>
		/// Sets the enable for the specified sensor.
		/// </summary>
		public void SetEnable(int sensor, bool bit)
		{
			if (sensor < NumberSensors) 
			{
				if (OldEnableBits[sensor] == null && bit != EnableBits[sensor]) 
				{
					OldEnableBits[sensor] = EnableBits[sensor];
				}

				EnableBits [sensor] = bit;

				if (bit)
				{
					// The packed byte is updated through the Enables property so its own change
					// flag is recorded alongside the per-sensor flag.
					Enables |= (byte)(1 << sensor);
				}
				else
				{
					Enables &= (byte)~(1 << sensor);
				}
			}
		}

		/// <summary>
		/// Filter test value for each sensor.
		/// </summary>
		public ushort[] Sensors { get; set; }

		/// <summary>
		/// Returns the filter test value only for this sensor.
		/// </summary>
		public ushort GetSensor(int sensor)
		{
			// An index out of range returns ushort.MaxValue as a marker, not a real test value.
			return sensor < NumberSensors ? Sensors [sensor] : ushort.MaxValue;
		}

		/// <summary>
		/// Sets the filter test value only for this sensor.
		/// </summary>
		public void SetSensor(int sensor, ushort v, string old_value_as_string, string value_as_string)
		{
			if (sensor < NumberSensors) 
			{
				if (OldSensors[sensor] == null && v != Sensors[sensor]) 
				{
					OldSensors[sensor] = Sensors[sensor];
					// The caller supplies display strings because the raw ushort is shown to the
					// user in converted form. Only the first old string is kept, together with the
					// first old value.
					OldValueAsString[sensor] = old_value_as_string;
				}

				Sensors [sensor] = v;
				ValueAsString[sensor] = value_as_string;
			}
		}

		/// <summary>
		/// Maximum time for any filter test.
		/// </summary>
		public byte MaximumTime
		{
			get
			{
				return _MaximumTime;
			}
			set
			{
				if (_old_MaximumTime == null && _MaximumTime != value) 
				{
					_old_MaximumTime = _MaximumTime;
				}

				_MaximumTime = value;
			}
		}
			
		/// <summary>
		/// Process a hardware response to this message.
		/// </summary>
		public override bool ProcessResponse()
		{
			if (base.ProcessResponse())
			{
				// The sensor count is derived from the reply length. For example, Length 18 gives
				// (18 - 2) / 2 = 8 sensors.
				NumberSensors = (Length - 2) / 2;
				int j = 0;

				_Enables = Data [j++];
				EnableBits = new bool[NumberSensors];
				_MaximumTime = Data [j++];
				Sensors = new ushort[NumberSensors];
				ValueAsString = new string[NumberSensors];
				OldValueAsString = new string[NumberSensors];

				for (int i = 0, b = 1; i < NumberSensors; i++, b <<= 1) 
				{
					// Bit i of the enables byte maps to sensor i. For example, 0x05 enables
					// sensors 0 and 2.
					EnableBits [i] = (_Enables & b) == b;
					// BitConverter uses the host byte order, and GetBytes uses the same order, so
					// the read and the write agree with each other.
					Sensors [i] = BitConverter.ToUInt16 (Data, j);
					j += 2;
				}
				// Values read from the device are written to the fields directly, and the change
				// flags are then cleared so a refresh never counts as a user edit.
				ClearChanges ();
				Log.Debug ("Tapped FilterConfig: " + NumberSensors + " sensors");
				return true;
			}

			return false;
		}

		/// <summary>
		/// Gets a byte array for this message.
		/// </summary>
		public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
		{
			if (Sending && !SendRaw) 
			{
				// Length is recomputed from the current sensor count, so it matches the data
				// actually written rather than the constructor default.
				Length = 2 + 2 * NumberSensors;
				Data = new byte[Length];
				int j = 0;

				Data [j++] = Enables;
				Data [j++] = MaximumTime;

				for (int i = 0; i < NumberSensors; i++) 
				{
					Array.Copy (BitConverter.GetBytes (Sensors [i]), 0, Data, j, 2);
					j += 2;
				}

				return DoGetBytes (route, Data, no_pin);
			}

			return base.GetBytes(route, no_pin);
		}



		[XmlIgnore] // ** It is important to have this or NSLog lockups will occur.
		public List<string> NewValue
		{
			get
			{
                List<string> b = new List<string>();

                if (_old_Enables != null) 
				{
                    b.Add(AppResources.FilterTest + " " + (Enables == 0 ? AppResources.disabled : AppResources.enabled)); 
				}

                for (int i = 0; i < NumberSensors; i++) 
				{
                    if (OldEnableBits[i] != null) 
					{
                        b.Add(AppResources.Sensor + " " + (i + 1).ToString() + " " + (EnableBits[i] ? AppResources.enabled : AppResources.disabled));
					}

                    if (OldSensors[i] != null) 
					{
                        b.Add(AppResources.Sensor + " " + (i + 1).ToString() + " " + ValueAsString[i]);
						
					}
                }

                // A heading line is added only when there is at least one change, so an unchanged
                // setting yields an empty list.
                if (b.Count > 0) 
				{
                    b.Insert(0, AppResources.FilterTest);
				}

                return b;
			}
		}

		[XmlIgnore] // ** It is important to have this or NSLog lockups will occur.
		public List<string> OldValue
		{
			get
			{
                List<string> b = new List<string>();

                if (_old_Enables != null) 
				{
                    b.Add(AppResources.FilterTest + " " + (_old_Enables.Value == 0 ? AppResources.disabled : AppResources.enabled));
				}

                for (int i = 0; i < NumberSensors; i++) 
				{
                    if (OldEnableBits[i] != null) 
					{
                        b.Add(AppResources.Sensor + " " + (i + 1).ToString() + " " + (OldEnableBits[i].Value ? AppResources.enabled : AppResources.disabled));
					}

                    if (OldSensors[i] != null) 
					{
                        b.Add(AppResources.Sensor + " " + (i + 1).ToString() + " " + OldValueAsString[i]);
					}
                }

                if (b.Count > 0) 
				{
                    b.Insert(0, AppResources.FilterTest);
				}

                return b;
			}
		}

		// Implementation of Interface ISettingChanged

		/// <summary>
		/// Called to see if this setting has changed (i.e., it needs to be written to the xml file).
		/// </summary>
		public bool HasSettingChanged(IDevice device)
		{
			int c = 0;

			if (_old_Enables.GetValueOrDefault(_Enables) == _Enables) 
			{
				_old_Enables = null;
			}
			else
			{
				c++;
			}

			if (_old_MaximumTime.GetValueOrDefault(_MaximumTime) == _MaximumTime) 
			{
				_old_MaximumTime = null;
			}
			else
			{
				c++;
			}

			for (int i = 0; i < NumberSensors; i++) 
			{
				if (OldSensors [i].GetValueOrDefault (Sensors [i]) == Sensors [i]) 
				{
					OldSensors [i] = null;
				}
				else
				{
					c++;
				}
			}

			if (c > 0) {
				device.AddChange (this);
			}
			else 
			{
				device.RemoveChange (this);
			}

			return c > 0;
		}

		/// <summary>
		/// For XML serialization.
		/// </summary>
		public string SettingUID
		{
			get
			{
				return "FilterConfig";
			}
		}

		// Implementation of ISaveableSetting

		/// <summary>
		/// For XML serialization.
		/// </summary>
		public string ElementName
		{
			get
			{
				return "FilterConfig";
			}
		}

		/// <summary>
		/// Saves this filter config message to XML.
		/// </summary>
		public void Save(XmlWriter xml)
		{
			xml.WriteRaw (SerializeToString ());
		}

		/// <summary>
		/// Loads the message.
		/// </summary>
		/// <returns>The message.</returns>
		/// <param name="content">Content, a string for the message.</param>
		/// <param name="device">Device to load message for.</param>
		public static FilterConfig LoadMessage(string content, IDevice device)
		{
			using (TextReader reader = new StringReader(content))
			{
				XmlSerializer serializer = new XmlSerializer(typeof(FilterConfig));

				FilterConfig o = (FilterConfig)serializer.Deserialize(reader);
				o.ValueAsString = new string[o.NumberSensors];
				o.ClearChanges();
				return o;
			}
		}
	}
}
