/*
 * A settings page model for an enforcer device that edits an EnforcerSetup object in place and
 * sends a serial number change over the shared Communicator. Open receives the setup as page data,
 * copies its values into bindable properties and queues two requests: a gas-pressure query and a
 * serial-number read. Each editable setter writes a changed value straight back into the setup
 * object and raises CanSave. Save then persists that object and, with factory access, queues a
 * serial-number write. Open must run before any setter or Save, because all of them use _setup.
 */
using System;
using Compliance.ViewModels;
using Compliance.Interfaces;
using CommonComms;
using USBComms;
using Compliance.Data;
using USBComms.Comms;
using ComplianceData;
using Language.ResX;
using Xamarin.Forms;
using ComplianceInterfaces;

namespace ComplianceLib.ViewModels.Enforcer
{
	public class Setup : BaseViewModel
	{
		private bool _CanSave;
		/// <summary>
		/// The setup passed to Open. Setters change it in place, so Save persists whatever the
		/// bound properties last wrote. It is null until Open runs.
		/// </summary>
		private EnforcerSetup _setup;
		/// <summary>
		/// One message instance serves both the read in Open and the write in Save. Its Setting
		/// holds the serial number last read from the device until Save overwrites it.
		/// </summary>
		private SerialNumber _serialNumberMessage;
		private string _SerialNumber;
		private int _PumpSpeed;
		private bool _AutoCalIfBumpFails;
		private int _FreshAirMinPressure;
		private int _FreshAirFlushTime;
		private int _NumberBottles;
		private bool _IsInlet1Visible;
		private bool _IsInlet2Visible;
		private bool _IsInlet3Visible;
		private bool _IsInlet4Visible;
		private bool _IsFreshAirSensorInstalled;
		private bool _IsInlet1SensorInstalled;
		private bool _IsInlet2SensorInstalled;
		private bool _IsInlet3SensorInstalled;
		private bool _IsInlet4SensorInstalled;
		private int _MinimumLightIntensity;
		private int _Frequency0_Min;
		private int _Frequency0_Max;
		private int _Frequency1_Min;
		private int _Frequency1_Max;
		private int _MinimumLightPulses;
		private int _MinimumFreq0Amplitude;
		private int _MinimumFreq1Amplitude;

		public Setup()
		{
		}

        /// <summary>
        /// Persists the setup first, then sends the serial number only when factory access is on
        /// and the edited value differs from the one read. Example: the read gives "A1" and the
        /// user types "A2", so Setting becomes "A2" and the message is queued again. Because the
        /// method is async void, callers cannot await the send.
        /// </summary>
        public async void Save()
		{
            await _setup.Save();

            Communicator c = Communicator.Instance;

            if (EnableSerialNumberEdit && _serialNumberMessage.Setting != SerialNumber)
			{
                _serialNumberMessage.Setting = SerialNumber;
                // Open queued this same message with Sending false. Here it is flipped to true
                // before it is queued a second time.
                _serialNumberMessage.Sending = true;

                c.QueueMessage(_serialNumberMessage);
            }
        }

		public bool CanSave
		{
			get => _CanSave;
			set => SetProperty(ref _CanSave, value);
		}

		public override async void Open(IPageContainer pageContainer, object page_data)
		{
			// The base Open runs before _setup is assigned, so nothing in it can rely on this
			// class's setup values.
			base.Open(pageContainer, page_data);

			_setup = (EnforcerSetup)page_data;

			Communicator c = Communicator.Instance;

			GasPressures gp = new GasPressures();
			// The reply sets NumberBottles, which replaces the default of 2 set at the end of this
			// method.
			gp.MessageResponse += Gas_pressures_MessageResponse;
			c.QueueMessage(gp);

            _serialNumberMessage = new SerialNumber();
            // The handler detaches itself after the first reply. The later write queued by Save
            // therefore never updates SerialNumber.
            _serialNumberMessage.MessageResponse += Serial_number_MessageResponse;
			_serialNumberMessage.Sending = false;
			c.QueueMessage(_serialNumberMessage);

			// Each value loaded here equals the one already in _setup. The setters raise
			// PropertyChanged but skip the write-back and leave CanSave unchanged.
			IsFreshAirSensorInstalled = _setup.FreshAirPressureSensorFitted;
			IsInlet1SensorInstalled = _setup.Inlet1PressureSensorFitted;
			IsInlet2SensorInstalled = _setup.Inlet2PressureSensorFitted;
			IsInlet3SensorInstalled = _setup.Inlet3PressureSensorFitted;
			IsInlet4SensorInstalled = _setup.Inlet4PressureSensorFitted;
			FreshAirMinPressure = _setup.FreshAirPressureWarning;
			FreshAirFlushTime = _setup.FinalFlushTime;
			PumpSpeed = _setup.PumpSpeed;
			AutoCalIfBumpFails = _setup.AutoCalIfBumpFails;
			Frequency0_Min = _setup.Frequency0_Min;
			Frequency0_Max = _setup.Frequency0_Max;
			Frequency1_Min = _setup.Frequency1_Min;
			Frequency1_Max = _setup.Frequency1_Max;
			MinimumLightIntensity = _setup.MinimumLightIntensity;
			MinimumFreq0Amplitude = _setup.MinimumFreq0Amplitude;
			MinimumFreq1Amplitude = _setup.MinimumFreq1Amplitude;
			MinimumLightPulses = _setup.MinimumLightPulses;

			// EnableSerialNumberEdit is computed from a global, so its change must be announced by
			// hand for bindings to refresh.
			OnPropertyChanged(nameof(EnableSerialNumberEdit));

			// Shows inlets 1 and 2 until the gas-pressure reply arrives. A value of 2 gives
			// IsInlet1Visible and IsInlet2Visible true, and inlets 3 and 4 false.
			NumberBottles = 2;
		}

		private void Serial_number_MessageResponse(ICommsMessage m)
		{
			m.MessageResponse -= Serial_number_MessageResponse;

			// The property change is posted to the main thread so that bound controls update
			// there.
			Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {

				SerialNumber = (m as SerialNumber).Setting;
			});
		}

		public bool EnableSerialNumberEdit => Globals.IsFactoryAccess;

		public string SerialNumber
		{
			get => _SerialNumber;
			set
			{
				// Unlike the other setters, this has no comparison against _setup. Any change,
				// including the first value read from the device, sets CanSave.
				if (SetProperty(ref _SerialNumber, value))
				{
					CanSave = true;
				}
			}
		}
			
		/// <summary>
		/// The same pattern recurs below. SetProperty reports a change, the value is copied into
		/// _setup only if it differs from what is stored there, and only then is CanSave set.
		/// CanSave is never cleared here.
		/// </summary>
		public int PumpSpeed
		{
			get => _PumpSpeed;
			set
			{
				if (SetProperty(ref _PumpSpeed, value))
				{
					if (_PumpSpeed != _setup.PumpSpeed)
					{
						_setup.PumpSpeed = _PumpSpeed;
						CanSave = true;
					}
				}
			}
		}

		public bool AutoCalIfBumpFails
		{
			get => _AutoCalIfBumpFails;
			set
			{
				if (SetProperty(ref _AutoCalIfBumpFails, value))
				{
					if (_AutoCalIfBumpFails != _setup.AutoCalIfBumpFails)
					{
						_setup.AutoCalIfBumpFails = _AutoCalIfBumpFails;
						CanSave = true;
					}
				}
			}
		}

		/// <summary>
		/// Bound under a pressure name but stored in the setup's FreshAirPressureWarning field.
		/// </summary>
		public int FreshAirMinPressure
		{
			get => _FreshAirMinPressure;
			set
			{
				if(SetProperty(ref _FreshAirMinPressure, value))
				{
					if (_FreshAirMinPressure != _setup.FreshAirPressureWarning)
					{
						_setup.FreshAirPressureWarning = _FreshAirMinPressure;
						CanSave = true;
					}
				}
			}
		}

		/// <summary>
		/// Bound as a flush time but mapped to the setup's FinalFlushTime.
		/// </summary>
		public int FreshAirFlushTime
		{
			get => _FreshAirFlushTime;
			set
			{
				if (SetProperty(ref _FreshAirFlushTime, value))
				{
					if (_FreshAirFlushTime != _setup.FinalFlushTime)
					{
						_setup.FinalFlushTime = _FreshAirFlushTime;
						CanSave = true;
					}
				}
			}
		}


		/// <summary>
		/// Stores the reported bottle count minus one. Example: a reply of 3 gives 2, which shows
		/// inlets 1 and 2.
		/// </summary>
		private void Gas_pressures_MessageResponse(ICommsMessage m)
		{
			Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {

				NumberBottles = (m as GasPressures).NumberBottles-1;
			});
		}

		public int NumberBottles
		{
			get => _NumberBottles;
			set
			{
				// Visibility is recomputed only when the count actually changes. Counts of 0 or
				// below hide all four inlets, and 4 or above shows them all.
				if (SetProperty(ref _NumberBottles, value))
				{
					IsInlet1Visible = NumberBottles > 0;
					IsInlet2Visible = NumberBottles > 1;
					IsInlet3Visible = NumberBottles > 2;
					IsInlet4Visible = NumberBottles > 3;
				}
			}
		}

		public bool IsInlet1Visible
		{
			get => _IsInlet1Visible;
			set => SetProperty(ref _IsInlet1Visible, value);
		}

		public bool IsInlet2Visible
		{
			get => _IsInlet2Visible;
			set => SetProperty(ref _IsInlet2Visible, value);
		}

		public bool IsInlet3Visible
		{
			get => _IsInlet3Visible;
			set => SetProperty(ref _IsInlet3Visible, value);
		}

		public bool IsInlet4Visible
		{
			get => _IsInlet4Visible;
			set => SetProperty(ref _IsInlet4Visible, value);
		}

		/// <summary>
		/// Sensor flags follow the same write-through-and-CanSave rule as the numeric settings.
		/// </summary>
		public bool IsFreshAirSensorInstalled
		{
			get => _IsFreshAirSensorInstalled;
			set
			{
				if (SetProperty(ref _IsFreshAirSensorInstalled, value))
				{
					if (_IsFreshAirSensorInstalled != _setup.FreshAirPressureSensorFitted)
					{
						_setup.FreshAirPressureSensorFitted = _IsFreshAirSensorInstalled;
						CanSave = true;
 					}
				}
			}
		}

		public bool IsInlet1SensorInstalled
		{
			get => _IsInlet1SensorInstalled;
			set
			{
				if (SetProperty(ref _IsInlet1SensorInstalled, value))
				{
					if (_IsInlet1SensorInstalled != _setup.Inlet1PressureSensorFitted)
					{
						_setup.Inlet1PressureSensorFitted = _IsInlet1SensorInstalled;
						CanSave = true;
 					}
				}
			}
		}

		public bool IsInlet2SensorInstalled
		{
			get => _IsInlet2SensorInstalled;
			set
			{
				if (SetProperty(ref _IsInlet2SensorInstalled, value))
				{
					if (_IsInlet2SensorInstalled != _setup.Inlet2PressureSensorFitted)
					{
						_setup.Inlet2PressureSensorFitted = _IsInlet2SensorInstalled;
						CanSave = true;
 					}
				}
			}
		}

		public bool IsInlet3SensorInstalled
		{
			get => _IsInlet3SensorInstalled;
			set
			{
				if (SetProperty(ref _IsInlet3SensorInstalled, value))
				{
					if (_IsInlet3SensorInstalled != _setup.Inlet3PressureSensorFitted)
					{
						_setup.Inlet3PressureSensorFitted = _IsInlet3SensorInstalled;
						CanSave = true;
 					}
				}
			}
		}

		public bool IsInlet4SensorInstalled
		{
			get => _IsInlet4SensorInstalled;
			set
			{
				if (SetProperty(ref _IsInlet4SensorInstalled, value))
				{
					if (_IsInlet4SensorInstalled != _setup.Inlet4PressureSensorFitted)
					{
						_setup.Inlet4PressureSensorFitted = _IsInlet4SensorInstalled;
						CanSave = true;
 					}
				}
			}
		}

		/// <summary>
		/// Each label fills the number into the localized Inletn format string. The labels are not
		/// cached and are rebuilt on every read.
		/// </summary>
		public string Inlet1Label => string.Format(AppResources.Inletn, 1);
		public string Inlet2Label => string.Format(AppResources.Inletn, 2);
		public string Inlet3Label => string.Format(AppResources.Inletn, 3);
		public string Inlet4Label => string.Format(AppResources.Inletn, 4);

		/// <summary>
		/// The remaining detection thresholds all follow the PumpSpeed pattern, each with its own
		/// field of the same name in the setup.
		/// </summary>
		public int MinimumLightIntensity
		{
			get => _MinimumLightIntensity;
			set
			{
				if (SetProperty(ref _MinimumLightIntensity, value))
				{
					if (_MinimumLightIntensity != _setup.MinimumLightIntensity)
					{
						_setup.MinimumLightIntensity = _MinimumLightIntensity;
						CanSave = true;
 					}
				}
			}
		}

		/// <summary>
		/// Nothing checks that a minimum stays at or below its maximum. Each bound is written to
		/// the setup on its own.
		/// </summary>
		public int Frequency0_Min
		{
			get => _Frequency0_Min;
			set
			{
				if (SetProperty(ref _Frequency0_Min, value))
				{
					if (_Frequency0_Min != _setup.Frequency0_Min)
					{
						_setup.Frequency0_Min = _Frequency0_Min;
						CanSave = true;
 					}
				}
			}
		}

		public int Frequency0_Max
		{
			get => _Frequency0_Max;
			set
			{
				if (SetProperty(ref _Frequency0_Max, value))
				{
					if (_Frequency0_Max != _setup.Frequency0_Max)
					{
						_setup.Frequency0_Max = _Frequency0_Max;
						CanSave = true;
 					}
				}
			}
		}

		public int Frequency1_Min
		{
			get => _Frequency1_Min;
			set
			{
				if (SetProperty(ref _Frequency1_Min, value))
				{
					if (_Frequency1_Min != _setup.Frequency1_Min)
					{
						_setup.Frequency1_Min = _Frequency1_Min;
						CanSave = true;
 					}
				}
			}
		}

		public int Frequency1_Max
		{
			get => _Frequency1_Max;
			set
			{
				if (SetProperty(ref _Frequency1_Max, value))
				{
					if (_Frequency1_Max != _setup.Frequency1_Max)
					{
						_setup.Frequency1_Max = _Frequency1_Max;
						CanSave = true;
 					}
				}
			}
		}

		public int MinimumLightPulses
		{
			get => _MinimumLightPulses;
			set
			{
				if (SetProperty(ref _MinimumLightPulses, value))
				{
					if (_MinimumLightPulses != _setup.MinimumLightPulses)
					{
						_setup.MinimumLightPulses = _MinimumLightPulses;
						CanSave = true;
 					}
				}
			}
		}

		public int MinimumFreq0Amplitude
		{
			get => _MinimumFreq0Amplitude;
			set
			{
				if (SetProperty(ref _MinimumFreq0Amplitude, value))
				{
					if (_MinimumFreq0Amplitude != _setup.MinimumFreq0Amplitude)
					{
						_setup.MinimumFreq0Amplitude = _MinimumFreq0Amplitude;
						CanSave = true;
 					}
				}
			}
		}

		public int MinimumFreq1Amplitude
		{
			get => _MinimumFreq1Amplitude;
			set
			{
				if (SetProperty(ref _MinimumFreq1Amplitude, value))
				{
					if (_MinimumFreq1Amplitude != _setup.MinimumFreq1Amplitude)
					{
						_setup.MinimumFreq1Amplitude = _MinimumFreq1Amplitude;
						CanSave = true;
 					}
				}
			}
		}
	}
}
