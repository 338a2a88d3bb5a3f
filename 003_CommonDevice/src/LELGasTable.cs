/*
 * The gases an LEL sensor can be set to measure, built once on first use and shared, in the same
 * form as AllGasGasTable. Every factor starts at 1.0 (no correction); only Custom is editable.
 */
using ComplianceInterfaces;
using System.Collections.Generic;

namespace CommonDevice
{
    /// <summary>
    /// The private constructor leaves Instance as the only way to get the table, so every user
    /// shares one object.
    /// </summary>
    public class LELGasTable
    {
        /// <summary>
        /// Null until Instance is first read; from then on it holds the one table for the rest of
        /// the run.
        /// </summary>
        static LELGasTable _instance = null;
        public static LELGasTable Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new LELGasTable();
                }
                return _instance;
            }
        }

        /// <summary>
        /// The setter is private, so callers can read the list and change its entries but cannot
        /// swap in another list.
        /// </summary>
        public List<IGasDefinition> Table { get; private set; }

        private LELGasTable()
        {
            // The table is filled only here, when the single instance is made, and starts with
            // eight entries.
            CreateDefaultGasTable();
        }

        private void CreateDefaultGasTable()
        {
            Table = new List<IGasDefinition>();

            // Entries are added in ID order, 1 to 8, so the entry with ID n sits at index n - 1.
            Table.Add(new GasTableEntry() { ID = 1, Label = "Methane", Formula = "CH₄", MolecularWeight = 16.043, ResponseFactor = 1.0, isFixedCF = true });
            Table.Add(new GasTableEntry() { ID = 2, Label = "Propane", Formula = "C₃H₈", MolecularWeight = 44.097, ResponseFactor = 1.0, isFixedCF = true });
            Table.Add(new GasTableEntry() { ID = 3, Label = "Butane", Formula = "C₄H₁₀", MolecularWeight = 58.123, ResponseFactor = 1.0, isFixedCF = true });
            Table.Add(new GasTableEntry() { ID = 4, Label = "Pentane", Formula = "C₅H₁₂", MolecularWeight = 72.150, ResponseFactor = 1.0, isFixedCF = true });
            Table.Add(new GasTableEntry() { ID = 5, Label = "Hexane", Formula = "C₆H₁₄", MolecularWeight = 86.175, ResponseFactor = 1.0, isFixedCF = true });
            Table.Add(new GasTableEntry() { ID = 6, Label = "Hydrogen", Formula = "H₂", MolecularWeight = 2.016, ResponseFactor = 1.0, isFixedCF = true });
            Table.Add(new GasTableEntry() { ID = 7, Label = "Ethanol", Formula = "C₂H₆O", MolecularWeight = 46.069, ResponseFactor = 1.0, isFixedCF = true });
            // Custom, at index 7, is the only entry with isFixedCF false and the only one with no
            // formula.
            Table.Add(new GasTableEntry() { ID = 8, Label = "Custom", Formula = "", MolecularWeight = 1, ResponseFactor = 1.0, isFixedCF = false });
        }
    }
}
