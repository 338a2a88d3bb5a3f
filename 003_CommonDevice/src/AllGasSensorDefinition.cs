/*
 * Exposes every gas in AllGasGasTable as a gas option. The list is copied from the table on first
 * read and then returned as the same instance on every later read.
 */
using System.Collections.Generic;
using ComplianceInterfaces;

namespace CommonDevice
{
	public class AllGasSensorDefinition : SensorDefinition, IGasSensorDefinition
	{
		private List<IGasDefinition> _gasOptions;
		public List<IGasDefinition> GasOptions
		{
			get
			{
				if (_gasOptions == null)
				{
					_gasOptions = new List<IGasDefinition>();
					foreach (IGasDefinition d in AllGasGasTable.Instance.Table)
					{
						_gasOptions.Add(d);
					}
				}
				return _gasOptions;
			}
		}
	}
}
