/*
 * Three sensor definitions that each offer the gases of LELGasTable as their gas options. Each
 * class keeps its own list, copied from the table on first read of GasOptions.
 */
using System.Collections.Generic;
using ComplianceInterfaces;

namespace CommonDevice
{
	public class LELSensorDefinition : SensorDefinition, IGasSensorDefinition
	{
		private List<IGasDefinition> _gasOptions;
		public List<IGasDefinition> GasOptions
		{
			get
			{
				if (_gasOptions == null)
				{
					_gasOptions = new List<IGasDefinition>();
					// Later reads return this same list object, so a caller that adds or removes
					// entries changes the options for this definition. Changes made to the table
					// afterwards are not picked up.
					foreach (IGasDefinition d in LELGasTable.Instance.Table)
					{
						_gasOptions.Add(d);
					}
				}
				return _gasOptions;
			}
		}
	}

	/// <summary>
	/// Its gas options come from the same LEL table as LELSensorDefinition, but it keeps a separate
	/// cached list.
	/// </summary>
	public class LELLPCSensorDefinition : SensorDefinition, IGasSensorDefinition
	{
		private List<IGasDefinition> _gasOptions;
		public List<IGasDefinition> GasOptions
		{
			get
			{
				if (_gasOptions == null)
				{
					_gasOptions = new List<IGasDefinition>();
					foreach (IGasDefinition d in LELGasTable.Instance.Table)
					{
						_gasOptions.Add(d);
					}
				}
				return _gasOptions;
			}
		}
	}

	/// <summary>
	/// This also copies LELGasTable into its own list on first read, as the two classes above do.
	/// </summary>
	public class LELIRSensorDefinition : SensorDefinition, IGasSensorDefinition
	{
		private List<IGasDefinition> _gasOptions;
		public List<IGasDefinition> GasOptions
		{
			get
			{
				if (_gasOptions == null)
				{
					_gasOptions = new List<IGasDefinition>();
					foreach (IGasDefinition d in LELGasTable.Instance.Table)
					{
						_gasOptions.Add(d);
					}
				}
				return _gasOptions;
			}
		}
	}
}
