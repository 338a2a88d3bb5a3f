/*
 * Builds one shared list of gas definitions, the first time something asks for it, and hands that
 * same list to every caller through a static property. The private constructor fills the list in a
 * fixed order, so the list is complete before any caller can read it. Each entry is a plain
 * settable record that implements the interface the rest of the code consumes. It carries an id, a
 * display label, formula text, a molecular weight, a response factor and a fixed-factor flag.
 */
using ComplianceInterfaces;
using System.Collections.Generic;

namespace CommonDevice
{
    public class AllGasGasTable
    {
        /// <summary>
        /// Stays null until Instance is first read; after that it always refers to the one table
        /// built by the private constructor.
        /// </summary>
        static AllGasGasTable _instance = null;
        public static AllGasGasTable Instance
        {
            get
            {
                // The table is created on the first read only, so nothing is built until something
                // asks for it; every later read returns the same object.
                if (_instance == null)
                {
                    _instance = new AllGasGasTable();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Only this class can replace the list, but callers get the list itself, so adding,
        /// removing or editing entries through it changes what every other caller sees.
        /// </summary>
        public List<IGasDefinition> Table { get; private set; }

        /// <summary>
        /// Private, so the only way to obtain a table is through Instance.
        /// </summary>
        private AllGasGasTable()
        {
            CreateDefaultGasTable();
        }

        private void CreateDefaultGasTable()
        {
            // A new list is assigned before any entries are added, so Table is never null once
            // construction ends.
            Table = new List<IGasDefinition>();

            // Entries go in ascending ID order with no gaps, so position i holds ID 101 + i:
            // position 0 is 101 and position 31 is 132. Every entry starts with a response factor
            // of 1.0. Where Formula is an empty string, only the label names the gas.
            Table.Add(new GasTableEntry() { ID = 101, Label = "Isobutylene", Formula = "C₄H₈", MolecularWeight = 56.106, ResponseFactor = 1.0, isFixedCF = true });
            Table.Add(new GasTableEntry() { ID = 102, Label = "CO", Formula = "CO", MolecularWeight = 28.01, ResponseFactor = 1.0, isFixedCF = true });
            Table.Add(new GasTableEntry() { ID = 103, Label = "Acetone", Formula = "", MolecularWeight = 58.08, ResponseFactor = 1.0, isFixedCF = true  });
            Table.Add(new GasTableEntry() { ID = 104, Label = "Diesel", Formula = "", MolecularWeight = 233, ResponseFactor = 1.0, isFixedCF = true  });
            Table.Add(new GasTableEntry() { ID = 105, Label = "Gasoline", Formula = "", MolecularWeight = 144.9, ResponseFactor = 1.0, isFixedCF = true  });
            Table.Add(new GasTableEntry() { ID = 106, Label = "Hexane", Formula = "", MolecularWeight = 86.175, ResponseFactor = 1.0, isFixedCF = true  });
            Table.Add(new GasTableEntry() { ID = 107, Label = "Formaldehyde", Formula = "", MolecularWeight = 30.026, ResponseFactor = 1.0, isFixedCF = true  });
            Table.Add(new GasTableEntry() { ID = 108, Label = "JP8", Formula = "", MolecularWeight = 151.9, ResponseFactor = 1.0, isFixedCF = true  });
            Table.Add(new GasTableEntry() { ID = 109, Label = "Kerosene", Formula = "", MolecularWeight = 144.1, ResponseFactor = 1.0, isFixedCF = true  });
            Table.Add(new GasTableEntry() { ID = 110, Label = "MEK", Formula = "", MolecularWeight = 441, ResponseFactor = 1.0, isFixedCF = true  });
            Table.Add(new GasTableEntry() { ID = 111, Label = "Naptha", Formula = "", MolecularWeight = 549, ResponseFactor = 1.0, isFixedCF = true  });
            Table.Add(new GasTableEntry() { ID = 112, Label = "Turpentine", Formula = "", MolecularWeight = 196, ResponseFactor = 1.0, isFixedCF = true  });
            Table.Add(new GasTableEntry() { ID = 113, Label = "Vinyl Chloride", Formula = "", MolecularWeight = 62.498, ResponseFactor = 1.0, isFixedCF = true  });
            Table.Add(new GasTableEntry() { ID = 114, Label = "Xylene", Formula = "", MolecularWeight = 106.165, ResponseFactor = 1.0, isFixedCF = true  });
            Table.Add(new GasTableEntry() { ID = 115, Label = "H₂S", Formula = "H₂S", MolecularWeight = 34.08, ResponseFactor = 1.0, isFixedCF = true  });
            Table.Add(new GasTableEntry() { ID = 116, Label = "SO₂", Formula = "SO₂", MolecularWeight = 64.064, ResponseFactor = 1.0, isFixedCF = true  });
            Table.Add(new GasTableEntry() { ID = 117, Label = "Styrene", Formula = "", MolecularWeight = 104.149, ResponseFactor = 1.0, isFixedCF = true  });
            Table.Add(new GasTableEntry() { ID = 118, Label = "Benzene", Formula = "", MolecularWeight = 78.112, ResponseFactor = 1.0, isFixedCF = true  });
            Table.Add(new GasTableEntry() { ID = 119, Label = "Toluene", Formula = "", MolecularWeight = 92.138, ResponseFactor = 1.0, isFixedCF = true  });
            Table.Add(new GasTableEntry() { ID = 120, Label = "CH₄S", Formula = "CH₄S", MolecularWeight = 49.1, ResponseFactor = 1.0, isFixedCF = true });
            Table.Add(new GasTableEntry() { ID = 121, Label = "NH₃", Formula = "NH₃", MolecularWeight = 17.03, ResponseFactor = 1.0, isFixedCF = true });
            Table.Add(new GasTableEntry() { ID = 122, Label = "HCl", Formula = "HCl", MolecularWeight = 36.461, ResponseFactor = 1.0, isFixedCF = true  });
            Table.Add(new GasTableEntry() { ID = 123, Label = "HCN", Formula = "HCN", MolecularWeight = 27.025, ResponseFactor = 1.0, isFixedCF = true  });
            Table.Add(new GasTableEntry() { ID = 124, Label = "H₂", Formula = "H₂", MolecularWeight = 2, ResponseFactor = 1.0, isFixedCF = true  });
            Table.Add(new GasTableEntry() { ID = 125, Label = "Acrylonitrile", Formula = "", MolecularWeight = 53.063, ResponseFactor = 1.0, isFixedCF = true  });
            Table.Add(new GasTableEntry() { ID = 126, Label = "Acetylene", Formula = "", MolecularWeight = 26.037, ResponseFactor = 1.0, isFixedCF = true  });
            Table.Add(new GasTableEntry() { ID = 127, Label = "Butadine", Formula = "", MolecularWeight = 54.09 , ResponseFactor = 1.0, isFixedCF = true  });
            Table.Add(new GasTableEntry() { ID = 128, Label = "Ethylene", Formula = "", MolecularWeight = 28.053, ResponseFactor = 1.0, isFixedCF = true  });
            Table.Add(new GasTableEntry() { ID = 129, Label = "TBD 1", Formula = "", MolecularWeight = 2.0, ResponseFactor = 1.0, isFixedCF = true  });
            Table.Add(new GasTableEntry() { ID = 130, Label = "TBD 2", Formula = "", MolecularWeight = 3.0, ResponseFactor = 1.0, isFixedCF = true  });
            Table.Add(new GasTableEntry() { ID = 131, Label = "TBD 3", Formula = "", MolecularWeight = 4.0, ResponseFactor = 1.0, isFixedCF = true  });
            // The last entry is the only one whose isFixedCF is false; every other entry has it
            // set true.
            Table.Add(new GasTableEntry() { ID = 132, Label = "Custom", Formula = "", MolecularWeight = 1, ResponseFactor = 1.0, isFixedCF = false  });
        }
    }

    /// <summary>
    /// Mutable record for one gas; every property has a public setter, so entries are built with
    /// object initializers as in the table above.
    /// </summary>
    public class GasTableEntry : IGasDefinition
    {
        public int ID { get; set; }
        public string Label { get; set; }
        public string Formula { get; set; }
        public double MolecularWeight { get; set; }
        public double ResponseFactor { get; set; }
        /// <summary>
        /// Read alongside ResponseFactor; the default table sets it true for every gas except
        /// Custom.
        /// </summary>
        public bool isFixedCF { get; set; }
    }
}
