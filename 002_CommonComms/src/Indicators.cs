/*
 * Holds the device's indicator settings for command 0x13: a heartbeat interval with an enable
 * flag, plus four on/off flags packed into one byte. ProcessResponse decodes a two-byte reply into
 * the backing fields and clears change tracking, and GetBytes packs the current values back into
 * the same two bytes for sending. Each public setter remembers the value held before the first
 * change. HasSettingChanged, NewValue and OldValue use those remembered values to register the
 * object with the device and to describe what changed. Save and LoadMessage round-trip the object
 * through XML.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace CommonComms
{
	public class Indicators : SendableCommsMessage, ComplianceInterfaces.ISettingChanged, ComplianceInterfaces.ISaveableSetting
	{
		/// <summary>
		/// Each _old_ field stays null until its setting first changes after ClearChanges, and then
		/// keeps the value from before that change.
		/// </summary>
		bool? _old_HeartBeatEnable;
		bool _HeartBeatEnable;

		byte? _old_heartbeat; //0=disable otherwise heart beat interval
		byte _heartbeat;

		bool? _old_vibrator;
		bool _vibrator;	

		bool? _old_comms_indicator;
		bool _comms_indicator;

		bool? _old_Silent;
		bool _Silent;  
		bool? _old_BacklightOn;
		bool _BacklightOn; 

		/// <summary>
		/// Length 2 matches the heartbeat byte plus the flag byte that GetBytes builds.
		/// </summary>
		public Indicators():base()
		{
			Command = 0x13;
			Length = 2;
		}

		#region ISettingChanged implementation

		public void ClearChanges()
		{
			_old_BacklightOn = null;
			_old_comms_indicator = null;
			_old_heartbeat=null;
			_old_HeartBeatEnable = null;
			_old_Silent = null;
			_old_vibrator =null;
		}

		#endregion


		/// <summary>
		/// Sets defaults straight into the backing fields, bypassing the setters, then clears
		/// tracking so the defaults count as unchanged.
		/// </summary>
		public void CreateDefault(ComplianceInterfaces.IDevice device, object data)
		{
			_heartbeat =  10;
			_HeartBeatEnable = true;
			_vibrator = true;
			_comms_indicator = true;
			_Silent = false;
			_BacklightOn = false;
			ClearChanges();
		}


		public override bool ProcessResponse()
		{
			if (base.ProcessResponse())
			{
				int index = 0;

				// Byte 0 is the heartbeat interval and byte 1 holds flag bits: 0x01 vibrator, 0x02
				// comms indicator, 0x04 silent, 0x08 backlight. For example, {0x00, 0x05} gives
				// vibrator and silent on and the other two off.
				_heartbeat = Data[index];
				index++;


				_vibrator = ((Data [index] & (byte)0x01) == (byte)0x01);
				_comms_indicator = ((Data [index] & (byte)0x02) == (byte)0x02);
				_Silent = ((Data [index] & (byte)0x04) == (byte)0x04);
				_BacklightOn = ((Data [index] & (byte)0x08) == (byte)0x08);

				// A zero interval means heartbeat disabled; the stored interval becomes 30, so
				// HeartBeat still reads a nonzero value while HeartBeatEnable is false.
				if (_heartbeat == 0)
				{
					_HeartBeatEnable = false;
					_heartbeat =  30;
				}
				else
				{
					_HeartBeatEnable = true;
				}

				// Values just read from the device become the baseline, so no change is pending
				// afterwards.
				ClearChanges();

				ComplianceDebug.Log.Debug ("Tapped Indicators", "ProcessResponse");
				return true;
			}
			else
			{
				return false;
			}
		}

		public override byte[] GetBytes(ComplianceInterfaces.CommsChannel route, bool no_pin = false)
		{
			// Only a normal send rebuilds Data from the properties; otherwise the base class
			// produces the bytes.
			if (Sending && !SendRaw)
			{
				Data = new byte[2];

				// When disabled, 0 is sent whatever HeartBeat holds, which matches how
				// ProcessResponse reads 0 as disabled.
				if (_HeartBeatEnable)
				{ 
					Data [0] = _heartbeat; 
				}
				else
				{
					Data [0] = 0; 
				}

				Data[1] = 0;
				if (vibrator)
				{ 
					Data[1] = (byte)(Data [1] | (byte)0x01);
				}
				if (comms_indicator)
				{
					Data[1] = (byte)(Data [1] | (byte)0x02);
				}
				if (Silent)
				{
					Data [1] = (byte)(Data [1] | (byte)0x04);
				}
				if (BacklightOn)
				{
					Data [1] = (byte)(Data [1] | (byte)0x08);
				}

				return (DoGetBytes(route, Data, no_pin));
			}
			else
			{
				return (base.GetBytes(route, no_pin));
			}
		}
			

		public bool HeartBeatEnable
		{
			get { return (_HeartBeatEnable);}
			set
			{
				// Like every setter here, only the first differing assignment records the old
				// value and later ones leave it alone. After true -> false -> true the old value
				// is true, so HasSettingChanged finds no change and resets it.
				if (_old_HeartBeatEnable == null)
				{
					if (_HeartBeatEnable != value)
					{
						_old_HeartBeatEnable = _HeartBeatEnable;	
					}
				}
				_HeartBeatEnable = value;
			}
		}

		public byte HeartBeat
		{
			get { return (_heartbeat);}
			set
			{
				if (_old_heartbeat == null)
				{
					if (_heartbeat != value)
					{
						_old_heartbeat = _heartbeat;	
					}
				}
				_heartbeat = value;
			}
		}

		public bool vibrator
		{
			get { return (_vibrator);}
			set
			{
				if (_old_vibrator == null)
				{
					if (_vibrator != value)
					{
						_old_vibrator = _vibrator;	
					}
				}
				_vibrator = value;
			}
		}

		public bool comms_indicator
		{
			get { return (_comms_indicator);}
			set
			{
				if (_old_comms_indicator == null)
				{
					if (_comms_indicator != value)
					{
						_old_comms_indicator = _comms_indicator;	
					}
				}
				_comms_indicator = value;
			}
		}

		public bool Silent
		{
			get { return (_Silent);}
			set
			{
				if (_old_Silent == null)
				{
					if (_Silent != value)
					{
						_old_Silent = _Silent;	
					}
				}
				_Silent = value;
			}
		}

		public bool BacklightOn
		{
			get { return (_BacklightOn);}
			set
			{
				if (_old_BacklightOn == null)
				{
					if (_BacklightOn != value)
					{
						_old_BacklightOn = _BacklightOn;	
					}
				}
				_BacklightOn = value;
			}
		}

		#region ISettingChanged implementation

		[XmlIgnore]
		public List<string> NewValue
		{
			get 
			{ 
				List<string> result = new List<string>();

				if (_old_BacklightOn != null)
				{
					result.Add (Language.ResX.AppResources.Backlight + " " + (BacklightOn?Language.ResX.AppResources.On:Language.ResX.AppResources.Off));
				}

				if (_old_comms_indicator != null)
				{
					result.Add (Language.ResX.AppResources.BLEIndicator + " " + (comms_indicator?Language.ResX.AppResources.On:Language.ResX.AppResources.Off));
				}

				if (_old_Silent != null)
				{
					result.Add (Language.ResX.AppResources.SilenceMode + " " + (Silent?Language.ResX.AppResources.On:Language.ResX.AppResources.Off));
				}

				// A change of the enable flag takes precedence: the interval line is added only
				// when the flag is unchanged and the interval changed.
				if (_old_HeartBeatEnable != null )
				{
					if (_HeartBeatEnable)
					{
						result.Add (Language.ResX.AppResources.HeartBeatRate + " " + _heartbeat.ToString () + " " + Language.ResX.AppResources.sec);
					}
					else
					{
						result.Add (Language.ResX.AppResources.HeartBeat + " " + Language.ResX.AppResources.disabled);
					}
				}
				else if (_old_heartbeat != null)
				{
					result.Add (Language.ResX.AppResources.HeartBeatRate + " " + _heartbeat.ToString () + " " + Language.ResX.AppResources.sec);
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

				if (_old_BacklightOn != null)
				{
					result.Add (Language.ResX.AppResources.Backlight + " " + (_old_BacklightOn.Value?Language.ResX.AppResources.On:Language.ResX.AppResources.Off));
				}

				if (_old_comms_indicator != null)
				{
					result.Add (Language.ResX.AppResources.BLEIndicator + " " + (_old_comms_indicator.Value?Language.ResX.AppResources.On:Language.ResX.AppResources.Off));
				}

				if (_old_Silent != null)
				{
					result.Add (Language.ResX.AppResources.SilenceMode + " " + (_old_Silent.Value?Language.ResX.AppResources.On:Language.ResX.AppResources.Off));
				}
					
				// When the flag was previously enabled, the previous interval is used if it also
				// changed; otherwise the current interval is used.
				if (_old_HeartBeatEnable != null )
				{
					if (_old_HeartBeatEnable.Value)
					{
						if (_old_heartbeat != null)
						{
							result.Add (Language.ResX.AppResources.HeartBeatRate + " " + _old_heartbeat.Value.ToString () + " " + Language.ResX.AppResources.sec);
						}
						else
						{
							result.Add (Language.ResX.AppResources.HeartBeatRate + " " + _heartbeat.ToString () + " " + Language.ResX.AppResources.sec);
						}
					}
					else
					{
						result.Add (Language.ResX.AppResources.HeartBeat + " " + Language.ResX.AppResources.Off);
					}
				}
				else if (_old_heartbeat != null)
				{
					if (_old_heartbeat.Value == 0)
					{
						result.Add (Language.ResX.AppResources.HeartBeat + " " + Language.ResX.AppResources.Off);
					}
					else
					{
						result.Add (Language.ResX.AppResources.HeartBeatRate + " " + _old_heartbeat.Value.ToString() + " " + Language.ResX.AppResources.sec);
					}
				}

				return (result); 
			}
		}



		#endregion

		#region ISettingChanged implementation

		/// <summary>
		/// GetValueOrDefault(current) makes an unset old value compare equal, so a field counts as
		/// changed only if its old value is set and differs; matching old values are reset to null.
		/// The device gets AddChange when anything differs and RemoveChange otherwise.
		/// </summary>
		public bool HasSettingChanged(ComplianceInterfaces.IDevice device)
		{
			int count = 0;

			if (_old_heartbeat.GetValueOrDefault (_heartbeat) == _heartbeat)
			{
				_old_heartbeat = null;
			}
			else
			{
				count++;
			}

			if (_old_HeartBeatEnable.GetValueOrDefault(_HeartBeatEnable) == _HeartBeatEnable)
			{
				_old_HeartBeatEnable = null;
			}
			else
			{
				count++;
			}

			if (_old_Silent.GetValueOrDefault(_Silent) == _Silent)
			{
				_old_Silent = null;
			}
			else
			{
				count++;
			}

			if (_old_comms_indicator.GetValueOrDefault(_comms_indicator) == _comms_indicator)
			{
				_old_comms_indicator = null;
			}
			else
			{
				count++;
			}

			if (_old_BacklightOn.GetValueOrDefault(_BacklightOn) == _BacklightOn)
			{
				_old_BacklightOn = null;
			}
			else
			{
				count++;
			}

			if (_old_vibrator.GetValueOrDefault(_vibrator) == _vibrator)
			{
				_old_vibrator = null;
			}
			else
			{
				count++;
			}

			if (count > 0)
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
				return ("Indicators");
			}
		}

		public string ElementName
		{
			get { return ("Indicators"); }
		}


		public void Save (System.Xml.XmlWriter xml)
		{
			xml.WriteRaw(this.SerializeToString());
		}

		#endregion

		#region Static Methods

		/// <summary>
		/// XmlSerializer assigns public properties through their setters, which records old values
		/// against the fresh object's defaults, so ClearChanges resets tracking after loading.
		/// </summary>
		public static Indicators LoadMessage(string content, ComplianceInterfaces.IDevice device)
		{
			using (TextReader reader = new StringReader(content))
			{
				XmlSerializer serializer = new XmlSerializer(typeof(Indicators));
				Indicators result = (Indicators)serializer.Deserialize(reader);
				result.ClearChanges();

				return (result);
			}
		}
		#endregion

	}
}
