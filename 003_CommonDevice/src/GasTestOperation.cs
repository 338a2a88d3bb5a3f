/*
 * Holds the settings and replies of one bump or calibration run on Globals.CurrentDevice, and
 * turns the settings into outgoing CalControl2 or BumpControl messages. Callers set the Do flags,
 * channel maps, CalStep and SelectedBottle. The two Build methods then walk the device's sensor
 * slots, and the private ConfigureSensor overloads fill each sensor's span concentration and
 * response factor by matching bottle gases to that sensor. Replies collected through
 * AddCalCtrl2Result are queried per sensor bit. For enforcer runs, NextBottleIndex steps through
 * EnforcerBottles and sets SelectedBottle.
 */
namespace CommonDevice
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using CommonComms;
	using ComplianceDebug;
	using ComplianceInterfaces;
	using Compliance.Data;
	using Language;

	/// <summary>
	/// Gas test operation.
	/// </summary>
	public class GasTestOperation
	{
		private bool _IsFactory = false;

		/// <summary>
		/// Creates the lists that ResetResults leaves alone, then calls it so the result lists
		/// start empty and the Done flags false.
		/// </summary>
		public GasTestOperation()
		{
			CalibrationData = new List<CalibrationData>();
			EnforcerBottles = new List<GasBottle>();
			EnforcerSensors = new List<SelectableSensor>();
			ResetResults();
		}

		/// <summary>
		/// Assigns new empty lists rather than clearing the old ones, so code still holding an old
		/// list keeps its contents. CalibrationData, the enforcer lists, the Do flags and the maps
		/// are left unchanged.
		/// </summary>
		public void ResetResults()
		{
			BumpControlStarts = new List<BumpControl>();
			CalControl2Starts = new List<CalControl2>();
			CalControl2Results = new List<CalControl2>();
			BumpResult = new List<BumpControl>();
			ZeroResult = new List<CalBumpResult>();
			Span1Result = new List<CalBumpResult>();
			Span2Result = new List<CalBumpResult>();
			DoneFreshAirCal = false;
			DoneSpan1Cal = false;
			DoneSpan2Cal = false;
			DoneZeroCal = false;
		}

		public bool AudioAlarmCheck { get; set; }
		public bool VibratorAlarmCheck { get; set; }
		public bool VisibleAlarmCheck { get; set; }

		/// <summary>
		/// Keeps one reply per combination of span, fresh-air and zero channel maps: an earlier
		/// reply with the same three maps is removed and c is appended at the end. Replies with
		/// Sequence 0 are logged and dropped.
		/// </summary>
		public void AddCalCtrl2Result(CalControl2 c)
		{
			if (c.Sequence == 0)
			{
				Log.Debug("Not adding cal control 2 response with sequence == 0");
				return;
			}
			CalControl2 delete = null;
			foreach (CalControl2 calc in CalControl2Results)
			{
				if ((calc.SpanChannels == c.SpanChannels) &&
					(calc.FreshAirChannels == c.FreshAirChannels) &&
					(calc.ZeroChannels == c.ZeroChannels))
				{
					delete = calc;
					break;
				}
			}
			// When nothing matched, delete is null, Remove finds no null entry and changes
			// nothing, so c is only appended.
			CalControl2Results.Remove(delete);
			CalControl2Results.Add(c);
		}

		public bool Valid { get; set; }
		/// <summary>
		/// Bit n stands for sensor slot n; it is copied unchanged into BumpControl.SensorMap.
		/// </summary>
		public byte SensorMap { get; set; }
		/// <summary>
		/// FreshAirMap, ZeroMap and SpanMap are copied into the CalControl2 channel fields; a
		/// nonzero SpanMap also makes BuildCalControl2Message fill span concentrations from
		/// SelectedBottle.
		/// </summary>
		public byte FreshAirMap { get; set; }
		public byte ZeroMap { get; set; }
		public byte SpanMap { get; set; }
		public bool IsBump { get; set; }
		public bool IsFactory
		{
			get { return _IsFactory; }
			set { _IsFactory = value; }
		}
		public bool IsEnforcer { get; set; }
		/// <summary>
		/// Position in EnforcerBottles; GetSensorMap filters EnforcerSensors by it and
		/// NextBottleIndex advances it.
		/// </summary>
		public int BottleIndex { get; set; }
		public GasBottle SelectedBottle { get; set; }
		public List<GasBottle> EnforcerBottles { get; set; }
		public List<SelectableSensor> EnforcerSensors { get; set; }

		public List<BumpControl> BumpResult { get; set; }
		public List<CalibrationData> CalibrationData { get; set; }
		public List<BumpControl> BumpControlStarts { get; set; }
		public List<CalControl2> CalControl2Starts { get; set; }
		public List<CalControl2> CalControl2Results { get; set; }
		public List<CalBumpResult> ZeroResult { get; set; }
		public List<CalBumpResult> Span1Result { get; set; }
		public List<CalBumpResult> Span2Result { get; set; }

		public bool DoZeroCal { get; set; }
		public bool DoFreshAirCal { get; set; }
		public bool DoSpan1Cal { get; set; }
		public bool DoSpan2Cal { get; set; }
		public CalSteps CalStep { get; set; }
		public CalSteps PreviousCalStep { get; set; }
		public CalSteps BottleSelectStep { get; set; }
		public bool DoneZeroCal { get; set; }
		public bool DoneFreshAirCal { get; set; }
		public bool DoneSpan1Cal { get; set; }
		public bool DoneSpan2Cal { get; set; }
		/// <summary>
		/// True for a calibration with fresh-air cal and no span 1, e.g. IsBump false,
		/// DoFreshAirCal true, DoSpan1Cal false; DoSpan2Cal and DoZeroCal are not consulted.
		/// </summary>
		public bool IsFreshAirOnly
		{
			get
			{
				return !IsBump && DoFreshAirCal && !DoSpan1Cal;
			}
		}

		/// <summary>
		/// Tests bit sensor of SpanChannels in every stored reply, e.g. a reply with SpanChannels
		/// 0x05 counts as spanned for sensors 0 and 2.
		/// </summary>
		public bool SensorHasBeenSpanned(int sensor)
		{
			foreach (CalControl2 ctrl in CalControl2Results)
			{
				if ((ctrl.SpanChannels & (1 << sensor)) != 0)
				{
					return true;
				}
			}
			return false;
		}

		public bool ManualSkipZero { get; set; }

		/// <summary>
		/// A sensor counts as skipped when a reply has its bit clear in ZeroChannels but set in
		/// ZeroResultMap, e.g. ZeroChannels 0x01 with ZeroResultMap 0x03 marks sensor 1, not sensor
		/// 0.
		/// </summary>
		public bool ZeroHasBeenSkipped(int sensor)
		{
			bool skip = false;
			foreach (CalControl2 ctrl in CalControl2Results)
			{
				if (((ctrl.ZeroChannels & (1 << sensor)) == 0) && (ctrl.ZeroResultMap & (1 << sensor)) != 0)
				{
					skip = true;
					break;
				}
			}
			return skip;
		}

		/// <summary>
		/// Returns true for number_sensors of zero or less because the loop never runs; otherwise
		/// each index from 0 to number_sensors - 1 must appear in some span reply.
		/// </summary>
		public bool AllSensorsSpanned(int number_sensors)
		{
			for (int i = 0; i < number_sensors; i++)
			{
				if (!SensorHasBeenSpanned(i))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Checks SelectedBottle, which must be set, in three passes. First a bottle gas named like
		/// the definition gas, the configured gas name, or the configured Gas formula or label.
		/// Then, when Gas is set, any gas option of the definition matching a bottle gas. Last, a
		/// pure N2 bottle for sensors that allow it.
		/// </summary>
		public bool CanCalibrateSensor(SensorConfig sensorConfig, SensorDefinition sensorDefinition)
		{
			foreach (BottleGas gas in SelectedBottle.Gasses)
			{
				if (gas.GasName == sensorDefinition.Gas)
				{
					return true;
				}
				if (gas.GasName == sensorConfig.GasName)
				{
					return true;
				}
				if (sensorConfig.Gas != null)
				{
					if ((gas.GasName == sensorConfig.Gas.Formula) || (gas.GasName == sensorConfig.Gas.Label))
					{
						return true;
					}
				}
			}
			if(sensorConfig.Gas != null)
			{
				foreach(BottleGas gas in this.SelectedBottle.Gasses)
				{
					// A formula match is tried first; a label match is used only when no option's
					// formula equals the gas name.
					var sel = (((sensorConfig.SensorDefinition as IGasSensorDefinition).GasOptions.FirstOrDefault(f => f.Formula == gas.GasName)) ??
								((sensorConfig.SensorDefinition as IGasSensorDefinition).GasOptions.FirstOrDefault(f => f.Label == gas.GasName)));
					if(sel != null)
					{
						return true;
					}
				}
			}
			if (sensorDefinition.CanCalibrateWithN2 && SelectedBottle.IsPureN2)
			{
				Log.Debug("Can calibrate sensor " + sensorDefinition.Gas + " on " + SelectedBottle.MixLabel);
				return true;
			}
			else
			{
				Log.Debug("Cannot calibrate " + sensorDefinition.Gas + " using bottle " + SelectedBottle.MixLabel);
			}
			return false;
		}

		/// <summary>
		/// Returns the index of the first enforcer bottle that fits, or -1 when none does. Each
		/// bottle gets the same three checks as CanCalibrateSensor, except that the gas-option
		/// check also needs hasGasTable. Because bottles are checked in order, an earlier bottle
		/// fitting only as pure N2 wins over a later bottle with a direct gas match.
		/// </summary>
		public int CanCalibrateSensorOnEnforcer(SensorConfig sensorConfig, SensorDefinition sensorDefinition)
		{
			for (int i = 0; i < EnforcerBottles.Count; i++)
			{
				GasBottle bottle = EnforcerBottles[i];
				foreach (BottleGas gas in bottle.Gasses)
				{
					if (gas.GasName == sensorDefinition.Gas)
					{
						return i;
					}
					if (gas.GasName == sensorConfig.GasName)
					{
						return i;
					}
					if (sensorConfig.Gas != null)
					{
						if (gas.GasName == sensorConfig.Gas.Formula)
						{
							return i;
						}
						if (gas.GasName == sensorConfig.Gas.Label)
						{
							return i;
						}
					}
				}
				if (sensorConfig.hasGasTable && (sensorConfig.Gas != null))
				{
					foreach (BottleGas gas in bottle.Gasses)
					{
						var sel = (((sensorConfig.SensorDefinition as IGasSensorDefinition).GasOptions.FirstOrDefault(f => f.Formula == gas.GasName)) ??
									   ((sensorConfig.SensorDefinition as IGasSensorDefinition).GasOptions.FirstOrDefault(f => f.Label == gas.GasName)));
						if (sel != null)
						{
							return i;
						}
					}
				}
				if (sensorDefinition.CanCalibrateWithN2 && bottle.IsPureN2)
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Returns -1 when IsEnforcer is false or when index is at or past EnforcerBottles.Count.
		/// </summary>
		public int GetBottlePort(int index)
		{
			if (!IsEnforcer)
			{
				return -1;
			}
			if (index >= EnforcerBottles.Count)
			{
				return -1;
			}
			return EnforcerBottles[index].EnforcerPort;
		}

		/// <summary>
		/// Matches by ID and returns the port of the stored entry, not of the argument; returns -1
		/// when IsEnforcer is false or no ID matches.
		/// </summary>
		public int GetBottlePort(GasBottle bottle)
		{
			if (!IsEnforcer)
			{
				return -1;
			}
			GasBottle match = EnforcerBottles.FirstOrDefault(f => f.ID == bottle.ID);
			if (match != null)
			{
				return match.EnforcerPort;
			}
			for(int i = 0; i < EnforcerBottles.Count; i++)
            {
				if (bottle.ID == EnforcerBottles[i].ID)
				{
					return bottle.EnforcerPort;
				}
			}
			return -1;
		}

		/// <summary>
		/// Sets SelectedBottle to the next bottle that has at least one selected sensor and returns
		/// false once the list is exhausted, leaving SelectedBottle unchanged. Example: three
		/// bottles where only bottle 2 has selected sensors; start true gives index 0, which is
		/// skipped, then 1, then 2, so bottle 2 is selected and true is returned. The next call
		/// with start false reaches 3 and returns false.
		/// </summary>
		public bool NextBottleIndex(bool start)
		{
			if (!IsEnforcer)
			{
				return false;
			}
			if (start)
			{
				BottleIndex = -1;
			}
			BottleIndex += 1;
			// GetSensorMap reads BottleIndex, so each increment changes which sensors are tested.
			while ((GetSensorMap() == 0) && (BottleIndex < EnforcerBottles.Count))
			{
				BottleIndex += 1;
			}
			if (BottleIndex >= EnforcerBottles.Count)
			{
				return false;
			}
			SelectedBottle = EnforcerBottles[BottleIndex];
			return true;
		}

		/// <summary>
		/// ORs one bit per selected sensor assigned to BottleIndex, e.g. selected slots 0 and 3
		/// give 0x09. The byte cast leaves room only for slots 0 to 7.
		/// </summary>
		public byte GetSensorMap()
		{
			List<SelectableSensor> list = EnforcerSensors.Where(f => f.EnforcerBottleIndex == BottleIndex).ToList();
			byte map = 0;
			foreach (SelectableSensor s in list)
			{
				if (s.Selected)
				{
					map |= (byte)((1 << s.SensorSlot));
				}
			}
			return map;
		}

		/// <summary>
		/// Each directly matching bottle gas writes the bottle concentration and the config's
		/// response factor, so the last match in bottle order wins. Failing that, a gas-option
		/// match uses that option's ResponseFactor scaled by 100. With no match it writes the value
		/// for 0 with factor 100 and returns false. Unlike the CalControl2 overload, a pure N2
		/// bottle is not handled. BuildBumpControlMessage ignores the result.
		/// </summary>
		private bool ConfigureSensor(BumpControl ctrl, GasBottle bottle, int sensor, SensorConfig sensorConfig, SensorDefinition sensorDefinition)
		{
			bool found = false;
			foreach (BottleGas gas in bottle.Gasses)
			{
				if (gas.GasName == sensorDefinition.Gas)
				{
					ushort value = sensorConfig.DoubleToValue(gas.Concentration);
					ctrl.SetSensorConcentration(sensor, value);
					ctrl.SetSensorResponseFactor(sensor, (ushort)(sensorConfig.ResponseFactor));
					found = true;
				}
				else if (gas.GasName == sensorConfig.GasName)
				{
					ushort value = sensorConfig.DoubleToValue(gas.Concentration);
					ctrl.SetSensorConcentration(sensor, value);
					ctrl.SetSensorResponseFactor(sensor, (ushort)(sensorConfig.ResponseFactor));
					found = true;
				}
				else if (sensorConfig.Gas != null)
				{
					if ((gas.GasName == sensorConfig.Gas.Formula) || (gas.GasName == sensorConfig.Gas.Label))
					{
						ushort value = sensorConfig.DoubleToValue(gas.Concentration);
						ctrl.SetSensorConcentration(sensor, value);
						ctrl.SetSensorResponseFactor(sensor, (ushort)(sensorConfig.ResponseFactor));
						found = true;
					}
				}
			}
			if (!found)
			{
				Log.Debug("Gas not found in bottle for " + sensor.ToString() + " type " + sensorConfig.SensorType.ToString());
				if (sensorConfig.hasGasTable && (sensorConfig.Gas != null))
				{
					//Try one more time by searching for a match aginst the alternate gases
					foreach (BottleGas gas in bottle.Gasses)
					{
						var sel = (((sensorConfig.SensorDefinition as IGasSensorDefinition).GasOptions.FirstOrDefault(f => f.Formula == gas.GasName)) ??
									   ((sensorConfig.SensorDefinition as IGasSensorDefinition).GasOptions.FirstOrDefault(f => f.Label == gas.GasName)));
						if (sel != null)
						{
							ushort value = sensorConfig.DoubleToValue(gas.Concentration);
							ctrl.SetSensorConcentration(sensor, value);
							ctrl.SetSensorResponseFactor(sensor, (ushort)(sel.ResponseFactor * 100));
							found = true;
							break;
						}
					}
				}
			}
			if(!found)
            {
				Log.Error("Suitable Gas not found in bottle for " + sensor.ToString() + " type " + sensorConfig.SensorType.ToString());
				ushort value = sensorConfig.DoubleToValue(0);
				ctrl.SetSensorConcentration(sensor, value);
				ctrl.SetSensorResponseFactor(sensor, (ushort)100);
			}
			return found;
		}

		/// <summary>
		/// Uses the same matching as the BumpControl overload, but writes into the
		/// SpanConcentrations and ResponseFactor arrays, which must have room for index sensor. A
		/// null bottle returns false without writing. A pure N2 bottle counts as found for sensors
		/// that allow it, with span concentration for 0 and the config's factor.
		/// </summary>
		private bool ConfigureSensor(CalControl2 ctrl, GasBottle bottle, int sensor, SensorConfig sensorConfig, SensorDefinition sensorDefinition)
		{
			if (bottle == null)
			{
				return false;
			}
			bool found = false;
			foreach (BottleGas gas in bottle.Gasses)
			{
				if (gas.GasName == sensorDefinition.Gas)
				{
					ushort value = sensorConfig.DoubleToValue(gas.Concentration);
					ctrl.SpanConcentrations[sensor] = value;
					ctrl.ResponseFactor[sensor] = (ushort)(sensorConfig.ResponseFactor);
					found = true;
				}
				else if (gas.GasName == sensorConfig.GasName)
				{
					ushort value = sensorConfig.DoubleToValue(gas.Concentration);
					ctrl.SpanConcentrations[sensor] = value;
					ctrl.ResponseFactor[sensor] = (ushort)(sensorConfig.ResponseFactor);
					found = true;
				}
				else if (sensorConfig.Gas != null)
				{
					if ((gas.GasName == sensorConfig.Gas.Formula) || (gas.GasName == sensorConfig.Gas.Label))
					{
						ushort value = sensorConfig.DoubleToValue(gas.Concentration);
						ctrl.SpanConcentrations[sensor] = value;
						ctrl.ResponseFactor[sensor] = (ushort)(sensorConfig.ResponseFactor);
						found = true;
					}
				}
			}
			if (!found)
			{
				Log.Debug("Gas not found in bottle for " + sensor.ToString() + " type " + sensorConfig.SensorType.ToString());
				if (sensorConfig.hasGasTable && (sensorConfig.Gas != null))
				{
					//Try one more time by searching for a match aginst the alternate gases
					foreach (BottleGas gas in bottle.Gasses)
					{
						var sel = (((sensorConfig.SensorDefinition as IGasSensorDefinition).GasOptions.FirstOrDefault(f => f.Formula == gas.GasName)) ??
									((sensorConfig.SensorDefinition as IGasSensorDefinition).GasOptions.FirstOrDefault(f => f.Label == gas.GasName)));
						if (sel != null)
						{
							ushort value = sensorConfig.DoubleToValue(gas.Concentration);
							ctrl.SpanConcentrations[sensor] = value;
							ctrl.ResponseFactor[sensor] = (ushort)(sel.ResponseFactor * 100);
							found = true;
							break;
						}
					}
				}
			}
			if ((!found) && (sensorDefinition.CanCalibrateWithN2 && bottle.IsPureN2))
			{
				Log.Debug("Calibrating sensor " + sensor.ToString() + " on pure N2");
				ushort value = sensorConfig.DoubleToValue(0);
				ctrl.SpanConcentrations[sensor] = value;
				ctrl.ResponseFactor[sensor] = (ushort)(sensorConfig.ResponseFactor);
				found = true;
			}
			if(!found)
            {
				Log.Error("Suitable Gas not found in bottle for " + sensor.ToString() + " type " + sensorConfig.SensorType.ToString());
				ushort value = sensorConfig.DoubleToValue(0);
				ctrl.SpanConcentrations[sensor] = value;
				ctrl.ResponseFactor[sensor] = (ushort)100;
			}
			return found;
		}

		/// <summary>
		/// Puts all three channel maps into one message, with arrays sized to the slot count. Each
		/// slot with a known sensor gets response factor 100 and a zero reference: 0 when
		/// NeedsZeroGas, else the definition's FreshAirConcentration. When SpanMap is nonzero,
		/// ConfigureSensor then sets span values and may replace that factor. Unused slots and
		/// slots without a definition keep zeros in all three arrays.
		/// </summary>
		public CalControl2 BuildCalControl2Message()
		{
			CalControl2 calCtrl2 = new CalControl2();
			calCtrl2.Sending = true;
			calCtrl2.GasBottle = SelectedBottle;
			calCtrl2.FreshAirChannels = FreshAirMap;
			calCtrl2.ZeroChannels = ZeroMap;
			calCtrl2.SpanChannels = SpanMap;
			Log.Debug("BuildCalCtrl2 Bump? " + IsBump.ToString() + " FA: " + FreshAirMap.ToString("X4") + " Z: " + ZeroMap.ToString("X4") + " S:" + SpanMap.ToString("X4"));
			calCtrl2.IsFactory = IsFactory;
			calCtrl2.IsBump = IsBump;
			calCtrl2.NumberOfSensors = Globals.CurrentDevice.SensorSlots.Count;
			calCtrl2.SpanConcentrations = new ushort[calCtrl2.NumberOfSensors];
			calCtrl2.ZeroConcentrations = new ushort[calCtrl2.NumberOfSensors];
			calCtrl2.ResponseFactor = new ushort[calCtrl2.NumberOfSensors];
			BumpConfig bumpConfig = DeviceIdentification.GetDeviceMessage<BumpConfig>(Globals.CurrentDevice);
			if (bumpConfig != null)
			{
				// A maximum time of 0 or 255 is taken as unset and becomes 60; with no BumpConfig,
				// TestTime keeps its default.
				calCtrl2.TestTime = (byte)(bumpConfig.MaximumTime);
				if ((calCtrl2.TestTime == 255) || (calCtrl2.TestTime == 0))
				{
					calCtrl2.TestTime = 60;
				}
			}
			calCtrl2.ZeroTime = 30;
			int sensor = 0;
			// sensor is the slot's position in enumeration order and indexes all three arrays; ss
			// itself is not read.
			foreach (ISensorSlot ss in Globals.CurrentDevice.SensorSlots)
			{
				SensorConfig sensorConfig = SensorHelper.GetSlotCurrentSensor(Globals.CurrentDevice, sensor);
				if (sensorConfig.SensorType > 0)
				{
					SensorDefinition sensorDef = SensorDefinitions.Sensors.FirstOrDefault(f => f.ID == (long)(sensorConfig.SensorType));
					if (sensorDef != null)
					{
						calCtrl2.ResponseFactor[sensor] = 100;
						if (sensorDef.NeedsZeroGas)
						{
							ushort zero_conc = sensorConfig.DoubleToValue(0);
							calCtrl2.ZeroConcentrations[sensor] = zero_conc;
						}
						else
						{
							ushort zero_conc = sensorConfig.DoubleToValue(sensorDef.FreshAirConcentration);
							calCtrl2.ZeroConcentrations[sensor] = zero_conc;
						}
						if (SpanMap != 0)
						{
							ConfigureSensor(calCtrl2, SelectedBottle, sensor, sensorConfig, sensorDef);
						}
						else
						{
							calCtrl2.SpanConcentrations[sensor] = 0;
						}
						Log.Debug(" Added sensor: " + sensor.ToString() + " zero: " + calCtrl2.ZeroConcentrations[sensor].ToString() + " conc: " + calCtrl2.SpanConcentrations[sensor].ToString() + " rf: " + calCtrl2.ResponseFactor[sensor].ToString());
					}
					else
					{
						Log.Error("Sensor " + sensor.ToString() + " type " + sensorConfig.SensorType.ToString() + " sensor definition not found");
					}
				}
				else
				{
					Log.Debug("Sensor " + sensor.ToString() + " type " + sensorConfig.SensorType.ToString() + " not used");
				}
				sensor++;
			}
			return calCtrl2;
		}

		/// <summary>
		/// Builds a message for either a bump or the single calibration step in CalStep. Per
		/// sensor, a bump or span step takes values from SelectedBottle through ConfigureSensor,
		/// Zero uses concentration 0, and any other step uses the fresh-air concentration, the last
		/// two with factor 100. Every configured slot is filled whatever SensorMap holds.
		/// </summary>
		public BumpControl BuildBumpControlMessage()
		{
			BumpControl ctrl = new BumpControl();
			ctrl.NumberOfSensors = Globals.CurrentDevice.SensorSlots.Count;
			ctrl.SensorMap = SensorMap;
			if (IsBump)
			{
				ctrl.StartBump = true;
				Log.Debug("Build message to start bump");
			}
			else
			{
				ctrl.StartCal = true;
				ctrl.SetCalStep((byte)CalStep);
				Log.Debug("Build message to start cal step " + CalStep.ToString());
			}
			BumpConfig bumpConfig = DeviceIdentification.GetDeviceMessage<BumpConfig>(Globals.CurrentDevice);
			if (bumpConfig != null)
			{
				// A maximum time of 0 or 255 is taken as unset and becomes 10; with no BumpConfig,
				// MaximumTime keeps its default.
				ctrl.MaximumTime = (byte)(bumpConfig.MaximumTime);
				if ((ctrl.MaximumTime == 255) || (ctrl.MaximumTime == 0))
				{
					ctrl.MaximumTime = 10;
				}
			}
			int sensor = 0;
			foreach (ISensorSlot ss in Globals.CurrentDevice.SensorSlots)
			{
				SensorConfig sensorConfig = SensorHelper.GetSlotCurrentSensor(Globals.CurrentDevice, sensor);
				if (sensorConfig.SensorType > 0)
				{
					SensorDefinition sensorDef = SensorDefinitions.Sensors.FirstOrDefault(f => f.ID == (long)(sensorConfig.SensorType));
					if (sensorDef != null)
					{
						if (IsBump || (CalStep == CalSteps.Span1) || (CalStep == CalSteps.Span2))
						{
							ConfigureSensor(ctrl, SelectedBottle, sensor, sensorConfig, sensorDef);
						}
						else if (CalStep == CalSteps.Zero)
						{
							ushort conc = sensorConfig.DoubleToValue(0);
							ctrl.SetSensorConcentration(sensor, conc);
							ctrl.SetSensorResponseFactor(sensor, 100);
						}
						else
						{
							ushort conc = sensorConfig.DoubleToValue(sensorDef.FreshAirConcentration);
							ctrl.SetSensorConcentration(sensor, conc);
							ctrl.SetSensorResponseFactor(sensor, 100);
						}
						Log.Debug("Cal Step: " + CalStep.ToString() + " Added sensor: " + sensor.ToString() + " conc: " + ctrl.GetSensorConcentration(sensor).ToString() + " rf: " + ctrl.GetSensorResponseFactor(sensor).ToString());
					}
					else
					{
						Log.Error("Sensor " + sensor.ToString() + " type " + sensorConfig.SensorType.ToString() + " sensor definition not found");
					}
				}
				else
				{
					Log.Debug("Sensor " + sensor.ToString() + " type " + sensorConfig.SensorType.ToString() + " not used");
				}
				sensor++;
			}
			ctrl.Sending = true;
			return ctrl;
		}
	}
}
