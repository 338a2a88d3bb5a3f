using System.Collections.Generic;
using System.Xml.Serialization;
using ComplianceInterfaces;
using Language.ResX;
using ComplianceDebug;
using System.IO;
using System.Xml;

namespace CommonComms
{
	// FileFunction.cs calls the file command and sets up the XML fields.
	public class FileFunction : CommsMessage, ISettingChanged, ISaveableSetting
	{
		// For setting changed detection. If there's a new value, we copy the old value here, and new value is put in the main variable. They can then be compared and when they're the same, we can assume it's the same.
		private string _old_FileName;							// File name for file upload.
		/// <summary>
		/// The backing fields for the name and description start as empty strings, so getters never
		/// return null after construction.
		/// </summary>
		private string _FileName;

		private string _old_Description;						// Description for file upload.
		private string _Description;

		private bool? _old_UseForCompliance;					// Changed indicator for usage of file for compliance checking.
		private bool _UseForCompliance;							// Set true to use file for compliance checking.

		private bool? _old_Sensor1Match;						// Changed indicator for sensor 1 match bit. 
		private bool _Sensor1Match;								// If true, sensor 1 must match file for compliance checking.

		private bool? _old_Sensor2Match;						// All the others use the same methodology of changed indication and value.
		private bool _Sensor2Match;

		private bool? _old_Sensor3Match;
		private bool _Sensor3Match;

		private bool? _old_Sensor4Match;
		private bool _Sensor4Match;

		private bool? _old_Sensor5Match;
		private bool _Sensor5Match;

		private bool? _old_Sensor6Match;
		private bool _Sensor6Match;

		private bool? _old_Sensor7Match;
		private bool _Sensor7Match;

		private bool? _old_Sensor8Match;
		private bool _Sensor8Match;

		public FileFunction()
		{
			_FileName = string.Empty;
			_Description = string.Empty;
		}

		// Properties of the class.

		/// <summary>
		/// New file name.
		/// </summary>
		public string FileName
		{
			get
			{
				return _FileName;
			}
			set
			{
				// The first assignment after ClearChanges stores the value to compare against.
				// Later assignments keep that first old value, so reverting to it still counts as
				// no change.
				if (_old_FileName == null) 
				{
					// This is captured even when the new value is the same; HasSettingChanged then
					// finds them equal and drops the flag.
					_old_FileName = _FileName;
				}

				_FileName = value;
			}
		}

		/// <summary>
		/// New file description.
		/// </summary>
		public string Description
		{
			get
			{
				return _Description;
			}
			set
			{
				// The same first-write capture rule as FileName applies, so the old value reflects
				// the state before the whole batch of edits.
				if (_old_Description == null) 
				{
					_old_Description = _Description;
				}

				_Description = value;
			}
		}

		/// <summary>
		/// New Use File for Compliance setting.
		/// </summary>
		public bool UseForCompliance
		{
			get
			{
				return _UseForCompliance;
			}
			set
			{
				// The old value is recorded only when the value actually differs. Assigning the
				// same bool leaves the flag null, so it is not listed as a change.
				if (_old_UseForCompliance == null && _UseForCompliance != value) 
				{
					_old_UseForCompliance = _UseForCompliance;
				}

				_UseForCompliance = value;
			}
		}

        /// <summary>
        /// New Sensor 1 determines Comp setting.
        /// </summary>
        public bool Sensor1Match
		{
			get
			{
				return _Sensor1Match;
			}
			set
			{
				// This follows the UseForCompliance pattern: null means unchanged since the last
				// ClearChanges, and a value holds the setting as it was before the first differing
				// write.
				if (_old_Sensor1Match == null && _Sensor1Match != value) 
				{
					_old_Sensor1Match = _Sensor1Match;
				}

				_Sensor1Match = value;
			}
		}

        /// <summary>
        /// New Sensor 2 determines Comp setting.
        /// </summary>
        public bool Sensor2Match
		{
			get
			{
				return _Sensor2Match;
			}
			set
			{
				if (_old_Sensor2Match == null && _Sensor2Match != value) 
				{
					_old_Sensor2Match = _Sensor2Match;
				}

				_Sensor2Match = value;
			}
		}

        /// <summary>
        /// New Sensor 3 determines Comp setting.
        /// </summary>
        public bool Sensor3Match
		{
			get
			{
				return _Sensor3Match;
			}
			set
			{
				if (_old_Sensor3Match == null && _Sensor3Match != value) 
				{
					_old_Sensor3Match = _Sensor3Match;
				}

				_Sensor3Match = value;
			}
		}

        /// <summary>
        /// New Sensor 4 determines Comp setting.
        /// </summary>
        public bool Sensor4Match
		{
			get
			{
				return _Sensor4Match;
			}
			set
			{
				if (_old_Sensor4Match == null && _Sensor4Match != value) 
				{
					_old_Sensor4Match = _Sensor4Match;
				}

				_Sensor4Match = value;
			}
		}

        /// <summary>
        /// New Sensor 5 determines Comp setting.
        /// </summary>
        public bool Sensor5Match
		{
			get
			{
				return _Sensor5Match;
			}
			set
			{
				if (_old_Sensor5Match == null && _Sensor5Match != value) 
				{
					_old_Sensor5Match = _Sensor5Match;
				}

				_Sensor5Match = value;
			}
		}

        /// <summary>
        /// New Sensor 6 determines Comp setting.
        /// </summary>
        public bool Sensor6Match
		{
			get
			{
				return _Sensor6Match;
			}
			set
			{
				if (_old_Sensor6Match == null && _Sensor6Match != value) 
				{
					_old_Sensor6Match = _Sensor6Match;
				}

				_Sensor6Match = value;
			}
		}

        /// <summary>
        /// New Sensor 7 determines Comp setting.
        /// </summary>
        public bool Sensor7Match
		{
			get
			{
				return _Sensor7Match;
			}
			set
			{
				if (_old_Sensor7Match == null && _Sensor7Match != value) 
				{
					_old_Sensor7Match = _Sensor7Match;
				}

				_Sensor7Match = value;
			}
		}

        /// <summary>
        /// New Sensor 8 determines Comp setting.
        /// </summary>
        public bool Sensor8Match
		{
			get
			{
				return _Sensor8Match;
			}
			set
			{
				if (_old_Sensor8Match == null && _Sensor8Match != value) 
				{
					_old_Sensor8Match = _Sensor8Match;
				}

				_Sensor8Match = value;
			}
		}

		/// <summary>
		/// NewValue is computed from the change flags, so it is excluded from XML and never written
		/// to or read from the saved file.
		/// </summary>
		[XmlIgnore] // ** It is important to have this or NSLog lockups will occur.
		public List<string> NewValue
		{
			get
			{
				List<string> b = new List<string>();

				// Only settings with a recorded old value are listed. Each entry pairs with the
				// matching entry in OldValue at the same position, because both use the same order
				// and conditions.
				if (_old_Sensor1Match != null) 
				{
                    b.Add(AppResources.Sensor + " 1 " + (_Sensor1Match ? AppResources.Match : AppResources.Ignore));
				}

                if (_old_Sensor2Match != null) 
				{
					b.Add(AppResources.Sensor + " 2 " + (_Sensor2Match ? AppResources.Match : AppResources.Ignore));
				}

                if (_old_Sensor3Match != null) 
				{
					b.Add(AppResources.Sensor + " 3 " + (_Sensor3Match ? AppResources.Match : AppResources.Ignore));
				}

                if (_old_Sensor4Match != null) 
				{
					b.Add(AppResources.Sensor + " 4 " + (_Sensor4Match ? AppResources.Match : AppResources.Ignore));
				}

                if (_old_Sensor5Match != null) 
				{
					b.Add(AppResources.Sensor + " 5 " + (_Sensor5Match ? AppResources.Match : AppResources.Ignore));
				}

                if (_old_Sensor6Match != null) 
				{
					b.Add(AppResources.Sensor + " 6 " + (_Sensor6Match ? AppResources.Match : AppResources.Ignore));
				}

                if (_old_Sensor7Match != null) 
				{
					b.Add(AppResources.Sensor + " 7 " + (_Sensor7Match ? AppResources.Match : AppResources.Ignore));
				}

                if (_old_Sensor8Match != null) 
				{
					b.Add(AppResources.Sensor + " 8 " + (_Sensor8Match ? AppResources.Match : AppResources.Ignore));
				}

                if (_old_Description != null) 
				{
                    b.Add(AppResources.Description + " " + _Description);
				}

                if (_old_FileName != null) 
				{
                    b.Add(AppResources.FileName + " " + _FileName);
				}

                if (_old_UseForCompliance != null) 
				{
                    // The bool is shown with ToString, which gives "True" or "False" rather than a
                    // localized word.
                    b.Add(AppResources.UseForCompliance + " " + _UseForCompliance.ToString());
                }

				return b;
			}
		}

		/// <summary>
		/// List of the old values of the changed settings.
		/// </summary>
		[XmlIgnore] // ** It is important to have this or NSLog lockups will occur.
		public List<string> OldValue
		{
			get
			{
				List<string> b = new List<string>();

                // This must keep the same order and conditions as NewValue so the old and new
                // lists line up entry for entry.
                if (_old_Sensor1Match != null) 
                {
                    b.Add(AppResources.Sensor + " 1 " + (_old_Sensor1Match.Value ? AppResources.Match : AppResources.Ignore));
                }

                if (_old_Sensor2Match != null) 
                {
                    b.Add(AppResources.Sensor + " 2 " + (_old_Sensor2Match.Value ? AppResources.Match : AppResources.Ignore));
                }

                if (_old_Sensor3Match != null) 
                {
                    b.Add(AppResources.Sensor + " 3 " + (_old_Sensor3Match.Value ? AppResources.Match : AppResources.Ignore));
                }

                if (_old_Sensor4Match != null) 
                {
                    b.Add(AppResources.Sensor + " 4 " + (_old_Sensor4Match.Value ? AppResources.Match : AppResources.Ignore));
                }

                if (_old_Sensor5Match != null) 
                {
                    b.Add(AppResources.Sensor + " 5 " + (_old_Sensor5Match.Value ? AppResources.Match : AppResources.Ignore));
                }

                if (_old_Sensor6Match != null) 
                {
                    b.Add(AppResources.Sensor + " 6 " + (_old_Sensor6Match.Value ? AppResources.Match : AppResources.Ignore));
                }

                if (_old_Sensor7Match != null) 
                {
                    b.Add(AppResources.Sensor + " 7 " + (_old_Sensor7Match.Value ? AppResources.Match : AppResources.Ignore));
                }

                if (_old_Sensor8Match != null) 
                {
                    b.Add(AppResources.Sensor + " 8 " + (_old_Sensor8Match.Value ? AppResources.Match : AppResources.Ignore));
                }

                if (_old_Description != null) 
                {
                    b.Add(AppResources.Description + " " + _old_Description);
                }

                if (_old_FileName != null) 
                {
                    b.Add(AppResources.FileName + " " + _old_FileName);
                }

                if (_old_UseForCompliance != null) 
                {
                    b.Add(AppResources.UseForCompliance + " " + _old_UseForCompliance.Value.ToString());
                }

				return b;
			}
		}

		// Implementation of Interface ISettingChanged

		/// <summary>
		/// For XML serialization.
		/// </summary>
		[XmlIgnore] // ** It is important to have this or NSLog lockups will occur.
		public string SettingUID
		{
			get
			{
				// The fixed identifier is used as the element and setting key. Changing it would
				// stop earlier saved settings from matching.
				return "FileFunction";
			}
		}

		/// <summary>
		/// For XML serialization.
		/// </summary>
		[XmlIgnore] // ** It is important to have this or NSLog lockups will occur.
		public virtual string ElementName
		{
			get
			{
				// ElementName is virtual so a subclass can change the XML element name while
				// SettingUID stays the same.
				return SettingUID;
			}
		}

        /// <summary>
        /// Clears the change flags.
        /// </summary>
        public void ClearChanges()
		{
			// Nulling every old field marks all settings as unchanged without touching the current
			// values.
			_old_Description = null;
			_old_FileName = null;
            _old_UseForCompliance = null;
            _old_Sensor1Match = null;
            _old_Sensor2Match = null;
            _old_Sensor3Match = null;
            _old_Sensor4Match = null;
            _old_Sensor5Match = null;
            _old_Sensor6Match = null;
            _old_Sensor7Match = null;
            _old_Sensor8Match = null;
        }

        /// <summary>
        /// Create the defaults for FileFunction.
        /// </summary>
        public void CreateDefault(IDevice device, object data)
		{
			// The fields are written directly instead of through the properties, so these defaults
			// are not recorded as user changes. ClearChanges then resets any leftover flags.
			_FileName = "";
			_Description = "";
            _UseForCompliance = false;
            _Sensor1Match = false;
            _Sensor2Match = false;
            _Sensor3Match = false;
            _Sensor4Match = false;
            _Sensor5Match = false;
            _Sensor6Match = false;
            _Sensor7Match = false;
            _Sensor8Match = false;
            ClearChanges();
		}
        
		/// <summary>
		/// Called to see if this setting has changed (i.e., it needs to be written to the xml file).
		/// </summary>
		public bool HasSettingChanged(IDevice device)
		{
            int NumChanged = 0;

            // With no old value, GetValueOrDefault returns the current value, so the comparison is
            // true and the flag stays null. A flag that matches the current value is cleared, so
            // an edit that was undone does not count.
            if (_old_Sensor1Match.GetValueOrDefault(_Sensor1Match) == _Sensor1Match)
            {
                _old_Sensor1Match = null;
            }
            else
            {
                NumChanged++;
            }

            if (_old_Sensor2Match.GetValueOrDefault(_Sensor2Match) == _Sensor2Match) 
			{
                _old_Sensor2Match = null;
			}
			else
			{
				NumChanged++;
			}

            if (_old_Sensor3Match.GetValueOrDefault(_Sensor3Match) == _Sensor3Match) 
			{
                _old_Sensor3Match = null;
			}
			else
			{
				NumChanged++;
			}

			if (_old_Sensor4Match.GetValueOrDefault(_Sensor4Match) == _Sensor4Match) 
			{
				_old_Sensor4Match = null;
			}
			else
			{
				NumChanged++;
			}

            if (_old_Sensor5Match.GetValueOrDefault(_Sensor5Match) == _Sensor5Match) 
			{
                _old_Sensor5Match = null;
			}
			else
			{
				NumChanged++;
			}

            if (_old_Sensor6Match.GetValueOrDefault(_Sensor6Match) == _Sensor6Match) 
			{
                _old_Sensor6Match = null;
			}
			else
			{
				NumChanged++;
			}

            if (_old_Sensor7Match.GetValueOrDefault(_Sensor7Match) == _Sensor7Match) 
			{
                _old_Sensor7Match = null;
			}
			else
			{
				NumChanged++;
			}

            if (_old_Sensor8Match.GetValueOrDefault(_Sensor8Match) == _Sensor8Match) 
			{
                _old_Sensor8Match = null;
			}
			else
			{
				NumChanged++;
			}

			// Strings are compared by value here. A null old value means no edit, as with
			// GetValueOrDefault above.
			if (_old_Description == null || _old_Description == _Description) 
			{
				_old_Description = null;
			}
			else
			{
				NumChanged++;
			}

			if (_old_FileName == null || _old_FileName == _FileName) 
			{
				_old_FileName = null;
			}
			else
			{
				NumChanged++;
			}

            if (_old_UseForCompliance.GetValueOrDefault(_UseForCompliance) == _UseForCompliance) 
			{
                _old_UseForCompliance = null;
			}
			else
			{
				NumChanged++;
			}

            // This keeps the device's list of pending changes in step with this object, adding it
            // or removing it on every check.
            if (NumChanged > 0) 
			{
				device.AddChange(this);
			}
			else
			{
				device.RemoveChange(this);
			}

			return NumChanged > 0;
		}

		/// <summary>
		/// Saves this file function message to XML.
		/// </summary>
		public void Save(XmlWriter xml)
		{
			Log.Debug("Saving " + ElementName);
			// WriteRaw inserts the serialized fragment as-is, so the fragment must be well-formed
			// XML without its own declaration; SerializeToString omits the declaration.
			xml.WriteRaw(SerializeToString());
		}
			
		/// <summary>
		/// Loads the message.
		/// </summary>
		/// <returns>The message.</returns>
		/// <param name="content">Content, a string for the message.</param>
		/// <param name="device">Device to load message for.</param>
		public static FileFunction LoadMessage(string content, IDevice device)
		{
			using (TextReader reader = new StringReader(content))
			{
				XmlSerializer serializer = new XmlSerializer(typeof(FileFunction));

				// Deserializing goes through the public property setters, which fill in the
				// old-value fields. ClearChanges afterwards ensures that a freshly loaded object
				// reports no changes.
				FileFunction o = (FileFunction)serializer.Deserialize(reader);
				o.ClearChanges();
				return o;
			}
		}

		/// <summary>
		/// Serializes the class to a string.
		/// </summary>
		private string SerializeToString()
		{
			// An empty namespace mapping stops the serializer from adding the default xsi and xsd
			// namespace attributes to the element.
			XmlSerializerNamespaces ns = new XmlSerializerNamespaces(new XmlQualifiedName[]
				{ XmlQualifiedName.Empty});
			XmlSerializer xmlSerializer = new XmlSerializer(this.GetType());
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Indent = true;
			settings.OmitXmlDeclaration = true;

			using (StringWriter sw = new StringWriter())
			{
				using (XmlWriter writer = XmlWriter.Create(sw, settings))
				{
					xmlSerializer.Serialize(writer, this, ns);
					// This reads the StringWriter while the XmlWriter is still open. Anything the
					// writer has not yet flushed would be missing from the result.
					return sw.ToString();
				}
			}
		}
	}
}
