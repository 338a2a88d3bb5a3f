using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using SQLite;

namespace Compliance.Data
{
	/// <summary>
	/// One gas of a gas bottle, stored with the bottle's ID
	/// </summary>
	public class BottleGas
	{
		/// <summary>
		/// A gas that can be chosen for a bottle
		/// </summary>
		private class GasDefinition
		{
			public string GasName;
			public string ASCIIGasName;
			public double DefaultConcentration;
			public string DefaultUnits;
			public string[] AllowedUnits;
			public double Maximum;
			public bool IsBalanceGas;

			public GasDefinition(string name, string ascii_name, double concentration, string units, string[] allowed_units, double maximum, bool balance = false)
			{
				GasName = name;
				ASCIIGasName = ascii_name;
				DefaultConcentration = concentration;
				DefaultUnits = units;
				AllowedUnits = allowed_units;
				Maximum = maximum;
				IsBalanceGas = balance;
			}
		}

		// Units and the character each is packed as
		private static readonly string[] _Units = { "%LEL", "%VOL", "ppm", "mg/m³" };
		private static readonly string[] _UnitCodes = { "L", "V", "P", "M" };

		private static readonly string[] PPM = { "ppm", "mg/m³" };
		private static readonly string[] VOL = { "%VOL" };

		// "--" is the empty choice; the balance gases come last
		private static readonly List<GasDefinition> _Definitions = new List<GasDefinition>()
		{
			new GasDefinition("--", "--", 0, "", new string[0], 0),
			new GasDefinition("N₂", "N2", 100, "%VOL", VOL, 100),
			new GasDefinition("CO", "CO", 100, "ppm", PPM, 2000),
			new GasDefinition("H₂S", "H2S", 25, "ppm", PPM, 500),
			new GasDefinition("O₂", "O2", 18, "%VOL", VOL, 30),
			new GasDefinition("CH₄", "CH4", 50, "%LEL", new string[] { "%LEL", "%VOL" }, 100),
			new GasDefinition("CO₂", "CO2", 2.5, "%VOL", new string[] { "%VOL", "ppm" }, 50000),
			new GasDefinition("SO₂", "SO2", 10, "ppm", PPM, 200),
			new GasDefinition("NO₂", "NO2", 10, "ppm", PPM, 200),
			new GasDefinition("NO", "NO", 50, "ppm", PPM, 500),
			new GasDefinition("H₂", "H2", 100, "ppm", PPM, 2000),
			new GasDefinition("NH₃", "NH3", 50, "ppm", PPM, 500),
			new GasDefinition("Cl₂", "Cl2", 10, "ppm", PPM, 100),
			new GasDefinition("HCN", "HCN", 10, "ppm", PPM, 100),
			new GasDefinition("PH₃", "PH3", 5, "ppm", PPM, 20),
			new GasDefinition("C₄H₈", "C4H8", 100, "ppm", PPM, 2000),
			new GasDefinition("N₂", "N2", 0, "%VOL", VOL, 100, true),
			new GasDefinition("Air", "AIR", 0, "%VOL", VOL, 100, true),
		};

		/// <summary>
		/// The gases that can be chosen, as new objects each call
		/// </summary>
		/// <returns></returns>
		public static IEnumerable<BottleGas> GasOptions()
		{
			return _Definitions.Select(d => new BottleGas()
			{
				GasName = d.GasName,
				ASCIIGasName = d.ASCIIGasName,
				Concentration = d.DefaultConcentration,
				Units = d.DefaultUnits,
				IsBalanceGas = d.IsBalanceGas
			}).ToList();
		}

		/// <summary>
		/// Load the gases of a bottle
		/// </summary>
		/// <param name="bottle_id"></param>
		/// <returns></returns>
		public static async Task<List<BottleGas>> Load(int bottle_id)
		{
			return await Database.Instance.DB.Table<BottleGas>().Where(f => f.BottleID == bottle_id).ToListAsync();
		}

		/// <summary>
		/// Delete the gases of a bottle
		/// </summary>
		/// <param name="bottle_id"></param>
		/// <returns></returns>
		public static async Task Delete(int bottle_id)
		{
			await Database.Instance.DB.Table<BottleGas>().DeleteAsync(f => f.BottleID == bottle_id);
		}

		/// <summary>
		/// Save a record
		/// </summary>
		/// <returns></returns>
		public async Task Save()
		{
			if (ID != 0)
				await Database.Instance.DB.UpdateAsync(this);
			else
				await Database.Instance.DB.InsertAsync(this);
		}

		/// <summary>
		/// Units from their packed character; an unknown character gives the default units
		/// </summary>
		/// <param name="code"></param>
		/// <returns></returns>
		public string DecodeUnits(string code)
		{
			int i = Array.IndexOf(_UnitCodes, code);
			return i < 0 ? DefaultUnits : _Units[i];
		}

		[PrimaryKey, AutoIncrement]
		public int ID { get; set; }
		public int BottleID { get; set; }
		public string GasName { get; set; }
		public string ASCIIGasName { get; set; }
		public string Units { get; set; }
		public double Concentration { get; set; }
		public bool IsBalanceGas { get; set; }

		// Non DB Properties ********************************

		private GasDefinition Definition
		{
			get { return _Definitions.FirstOrDefault(d => d.ASCIIGasName == ASCIIGasName); }
		}

		[Ignore]
		public double DefaultConcentration { get { return Definition?.DefaultConcentration ?? 0; } }

		[Ignore]
		public string DefaultUnits { get { return Definition?.DefaultUnits ?? ""; } }

		[Ignore]
		public string[] AllowedUnits { get { return Definition?.AllowedUnits ?? new string[0]; } }

		[Ignore]
		public double Maximum { get { return Definition?.Maximum ?? 0; } }

		/// <summary>
		/// The units as one character, a space when unknown
		/// </summary>
		[Ignore]
		public string EncodeUnits
		{
			get
			{
				int i = Array.IndexOf(_Units, Units);
				return i < 0 ? " " : _UnitCodes[i];
			}
		}

		[Ignore]
		public string ConcentrationAsString { get { return Concentration.ToString("0.###", CultureInfo.CurrentCulture); } }

		[Ignore]
		public string ConcentrationAsStringInvariant { get { return Concentration.ToString("0.###", CultureInfo.InvariantCulture); } }
	}
}
