/*
 * Builds one static catalogue of gas sensor definitions, each identified by a numeric ID, which
 * the rest of the program reads through SensorDefinitions.Sensors. The static constructor fills
 * the list once, before the class is first used, by adding one object-initialized entry per
 * sensor. Each entry is a SensorDefinition or a type assignable to it: SensorWithErrorDefinition,
 * the three LEL types, or AllGasSensorDefinition. Each entry sets gas, label, units, decimals,
 * range, alarm type and molecular weight, and a few also set flags or default alarms. Many entries
 * share a ComplianceType and Gas, so the ID, which appears only once per entry, is the field that
 * tells them apart.
 */
using ComplianceInterfaces;
using Language;
using Language.ResX;

namespace CommonDevice
{
    /// <summary>
    /// Holds no instance state. Its only job is the static Sensors table, which every entry below
    /// adds to in a fixed order.
    /// </summary>
    public class SensorDefinitions
    {
        /// <summary>
        /// The field is public, static and not readonly, so any code can add to the list or replace
        /// it after the constructor has run. List position is not the ID. Position 8 holds ID 9
        /// because no entry has ID 8. IDs 20, 28 to 31 and 36 to 38 are also absent, and ID 33 sits
        /// between IDs 19 and 21. A lookup must therefore match on ID rather than use the ID as an
        /// index.
        /// </summary>
        public static System.Collections.Generic.List<SensorDefinition> Sensors;

        /// <summary>
        /// The runtime runs a static constructor once, before the first access to Sensors. If any
        /// initializer below throws, the type fails to initialize and later accesses throw
        /// TypeInitializationException, so every entry must construct without error. When the
        /// constructor finishes, the list holds 62 entries.
        /// </summary>
        static SensorDefinitions()
        {
            // Entries are appended in source order, so the order of these Add calls is the order a
            // caller sees when it walks the list.
            Sensors = new System.Collections.Generic.List<SensorDefinition>();
            
            // This is the only entry whose Label comes from the localized AppResources rather than
            // a literal string, so its text follows the current UI culture. It is also the only
            // entry with ComplianceType.None, an empty Gas and AlarmType 0x0000.
            Sensors.Add(new SensorWithErrorDefinition
            {
                ComplianceType = ComplianceType.None,
                ID = 0,
                FreshAirConcentration = 0,
                MolecularWeight = 1,
                UnitsOptions = new[] {SensorUnits.percent},
                Label = AppResources.NotFitted,
                Gas = "",
                AlarmType = 0x0000,
                ConversionDecimals = 0,
                DisplayDecimals = 0,
                Offset = 0,
                Units = "",
                Minimum = 0,
                Maximum = 100
            });
            
            // IDs 1, 6 and 7 share ComplianceType.LEL, Gas "LEL", "%" units, a 0 to 100 range and
            // AlarmType 0xFFA3. Only the concrete type (LELSensorDefinition,
            // LELIRSensorDefinition, LELLPCSensorDefinition) and the Label differ among them. Any
            // behaviour specific to a kind of LEL sensor therefore comes from the subclass, not
            // from these values.
            Sensors.Add(new LELSensorDefinition{ ID = 1,
                ComplianceType = ComplianceType.LEL,
                FreshAirConcentration = 0,
                MolecularWeight = 1.0,
                UnitsOptions = new[] {SensorUnits.percent},
                Label="LEL",
                Gas = "LEL",
                AlarmType = 0xFFA3,
                ConversionDecimals = 0,
                DisplayDecimals = 0,
                Offset = 0,
                Units = "%",
                Minimum = 0,
                Maximum = 100
            });
            
            // Oxygen entries (IDs 2, 44 and 70) are the only ones with a nonzero
            // FreshAirConcentration (20.9). They are also the only ones that set hasFilterTest and
            // CanCalibrateWithN2, and the only ones with AlarmType 0xFF1D. Their single unit
            // option is percentvol, with a 0 to 25 range.
            Sensors.Add(new SensorWithErrorDefinition{ ComplianceType = ComplianceType.O2,
                hasFilterTest = true,
                ID = 2,
                FreshAirConcentration = 20.9,
                MolecularWeight = 31.9988,
                UnitsOptions = new[] {SensorUnits.percentvol},
                CanCalibrateWithN2 = true,
                Label = "O₂",
                Gas = "O₂",
                AlarmType = 0xFF1D,
                ConversionDecimals = 1,
                DisplayDecimals = 1,
                Offset = 0,
                Units = "%Vol",
                Minimum = 0,
                Maximum = 25
            });
            
            // IDs 3, 13 and 32 carry the same values apart from ID, except that 32 does not set
            // FreshAirConcentration. A search by Gas "CO" or ComplianceType.CO finds six entries
            // in total (3, 13, 19, 32, 34, 49).
            Sensors.Add(new SensorWithErrorDefinition{ ComplianceType = ComplianceType.CO,
                ID = 3,
                FreshAirConcentration = 0,
                MolecularWeight = 28.011,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                Label = "CO",
                Gas = "CO",
                AlarmType = 0xA3A3,
                ConversionDecimals = 0,
                DisplayDecimals = 0,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 2000
            });
            
            // IDs 4, 12, 33 and 47 share ComplianceType.H2S and Gas "H₂S". They
            // differ in range (100, 200, 2000 and 500 ppm) and in decimals.
            Sensors.Add(new SensorWithErrorDefinition{ ComplianceType = ComplianceType.H2S,
                ID = 4,
                FreshAirConcentration = 0,
                MolecularWeight = 34.076,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                Label = "H₂S",
                Gas = "H₂S",
                AlarmType = 0xA3A3,
                ConversionDecimals = 1,
                DisplayDecimals = 1,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 100
            });
            
            // ConversionDecimals is -2 while DisplayDecimals is 0. The two fields are set
            // independently, and ConversionDecimals may be negative; IDs 34, 39, 43 and 58 do the
            // same with -1 or -2. NeedsZeroGas is set on every CO₂ entry (5, 26, 39, 43) and on no
            // other.
            Sensors.Add(new SensorWithErrorDefinition{ ComplianceType = ComplianceType.CO2,
                ID = 5,
                FreshAirConcentration = 0,
                MolecularWeight = 44.01,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                NeedsZeroGas = true,
                Label = "CO₂",
                Gas = "CO₂",
                AlarmType = 0xA3A3,
                ConversionDecimals = -2,
                DisplayDecimals = 0,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 50000
            });
            
            // This entry is the same as ID 1 in every value except Label, so code that tells ID 1
            // and ID 6 apart must use the ID, the Label or the runtime type.
            Sensors.Add(new LELIRSensorDefinition{ ID = 6,
                ComplianceType = ComplianceType.LEL,
                FreshAirConcentration = 0,
                MolecularWeight = 1.0,
                UnitsOptions = new[] {SensorUnits.percent},
                Label="LEL-IR",
                Gas = "LEL",
                AlarmType = 0xFFA3,
                ConversionDecimals = 0,
                DisplayDecimals = 0,
                Offset = 0,
                Units = "%",
                Minimum = 0,
                Maximum = 100
            });
            
            // Label is "LPC" while Gas stays "LEL". Grouping by Gas puts this entry with IDs 1 and
            // 6, but grouping by Label does not.
            Sensors.Add(new LELLPCSensorDefinition{ ID = 7,
                ComplianceType = ComplianceType.LEL,
                FreshAirConcentration = 0,
                MolecularWeight = 1.0,
                UnitsOptions = new[] {SensorUnits.percent},
                Label="LPC",
                Gas = "LEL",
                AlarmType = 0xFFA3,
                ConversionDecimals = 0,
                DisplayDecimals = 0,
                Offset = 0,
                Units = "%",
                Minimum = 0,
                Maximum = 100
            });
            
            // The three SO₂ entries are IDs 9, 35 and 48. IDs 9 and 35 share the 0 to 50 range but
            // differ in decimals (1 against 2) and in type. ID 48 covers 0 to 100 and adds
            // DefaultAlarms.
            Sensors.Add(new SensorWithErrorDefinition{ ComplianceType = ComplianceType.SO2,
                ID = 9,
                FreshAirConcentration = 0,
                MolecularWeight = 64.06,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                Label = "SO₂",
                Gas = "SO₂",
                AlarmType = 0xA3A3,
                ConversionDecimals = 1,
                DisplayDecimals = 1,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 50
            });
            
            // Both NO₂ entries use ComplianceType.NO2. This one covers 0 to 20 ppm at 2 decimals;
            // ID 54 covers 0 to 50 ppm at 1 decimal and is a plain SensorDefinition.
            Sensors.Add(new SensorWithErrorDefinition{ ComplianceType = ComplianceType.NO2,
                ID = 10,
                FreshAirConcentration = 0,
                MolecularWeight = 46.0055,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                Label = "NO₂",
                Gas = "NO₂",
                AlarmType = 0xA3A3,
                ConversionDecimals = 2,
                DisplayDecimals = 2,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 20
            });
            
            // ID 63 repeats every value here apart from the ID, so the two NH₃ entries cannot be
            // told apart by any other field.
            Sensors.Add(new SensorWithErrorDefinition{ ComplianceType = ComplianceType.NH3,
                ID = 11,
                FreshAirConcentration = 0,
                MolecularWeight = 17.02,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                Label = "NH₃",
                Gas = "NH₃",
                AlarmType = 0xA3A3,
                ConversionDecimals = 1,
                DisplayDecimals = 1,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 100
            });
            
            // Against ID 4, only the ID and Maximum differ: 200 here, 100 there.
            Sensors.Add(new SensorWithErrorDefinition{ ComplianceType = ComplianceType.H2S,
                ID = 12,
                FreshAirConcentration = 0,
                MolecularWeight = 34.076,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                Label = "H₂S",
                Gas = "H₂S",
                AlarmType = 0xA3A3,
                ConversionDecimals = 1,
                DisplayDecimals = 1,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 200
            });
            
            // Same values as ID 3; only the ID separates the two.
            Sensors.Add(new SensorWithErrorDefinition{ ComplianceType = ComplianceType.CO,
                ID = 13,
                FreshAirConcentration = 0,
                MolecularWeight = 28.011,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                Label="CO",
                Gas = "CO",
                AlarmType = 0xA3A3,
                ConversionDecimals = 0,
                DisplayDecimals = 0,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 2000
            });
            
            // Every VOC entry (IDs 14, 25, 40, 45 and 46) is a plain SensorDefinition rather than
            // a SensorWithErrorDefinition. The five differ in range (6000, 650, 20, 1000 and 10000
            // ppm) and in decimals. The comma after Maximum is a legal trailing comma in an object
            // initializer.
            Sensors.Add(new SensorDefinition{ ComplianceType = ComplianceType.VOC,
                ID = 14,
                FreshAirConcentration = 0,
                MolecularWeight = 1,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                Label = "VOC",
                Gas = "VOC",
                AlarmType = 0xA3A3,
                ConversionDecimals = 1,
                DisplayDecimals = 1,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 6000,
            });
            
            // The PH₃ entries are IDs 15, 41 and 57, with ranges of 10, 2000 and 100 ppm shown to
            // 2, 0 and 2 decimals.
            Sensors.Add(new SensorWithErrorDefinition{ ComplianceType = ComplianceType.PH3,
                ID = 15,
                FreshAirConcentration = 0,
                MolecularWeight = 33.99758,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                Label = "PH₃",
                Gas = "PH₃",
                AlarmType = 0xA3A3,
                ConversionDecimals = 2,
                DisplayDecimals = 2,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 10
            });
            
            // IDs 16 and 62 share Cl₂, the 0 to 50 ppm range and the plain SensorDefinition type.
            // They differ only in decimals, 2 here and 1 there.
            Sensors.Add(new SensorDefinition{ ComplianceType = ComplianceType.CL2,
                ID = 16,
                FreshAirConcentration = 0,
                MolecularWeight = 70.906,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                Label = "Cl₂",
                Gas = "Cl₂",
                AlarmType = 0xA3A3,
                ConversionDecimals = 2,
                DisplayDecimals = 2,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 50
            });
            
            // From this entry on, many initializers leave FreshAirConcentration unset. Such
            // entries keep whatever value the type gives the property at construction, instead of
            // the explicit 0 set on the earlier entries.
            Sensors.Add(new SensorWithErrorDefinition{ ComplianceType = ComplianceType.HCN,
                ID = 17,
                MolecularWeight = 27.0253,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                Label = "HCN",
                Gas = "HCN",
                AlarmType = 0xA3A3,
                ConversionDecimals = 1,
                DisplayDecimals = 1,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 100
            });
            
            // This H₂ entry uses AlarmType 0xFFA3, as the LEL entries do. The other H₂ entries,
            // IDs 52 and 58, use 0xA3A3. H₂ entries cannot be treated alike by Gas alone where
            // AlarmType matters.
            Sensors.Add(new SensorWithErrorDefinition{ ComplianceType = ComplianceType.H2,
                ID = 18,
                MolecularWeight = 2.016,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                Label = "H₂",
                Gas = "H₂",
                AlarmType = 0xFFA3,
                ConversionDecimals = 0,
                DisplayDecimals = 0,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 2000
            });
            
            // With a 0 to 10000 ppm range, this is the widest of the CO entries; the others cover
            // 500 or 2000 ppm.
            Sensors.Add(new SensorWithErrorDefinition{ ComplianceType = ComplianceType.CO,
                ID = 19,
                MolecularWeight = 28.011,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                Label = "CO",
                Gas = "CO",
                AlarmType = 0xA3A3,
                ConversionDecimals = 0,
                DisplayDecimals = 0,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 10000
            });
            
            // This entry sits out of ID order, between IDs 19 and 21. Among the H₂S entries it is
            // the only one shown with 0 decimals.
            Sensors.Add(new SensorWithErrorDefinition{ ComplianceType = ComplianceType.H2S,
                ID = 33,
                MolecularWeight = 34.076,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                Label = "H₂S",
                Gas = "H₂S",
                AlarmType = 0xA3A3,
                ConversionDecimals = 0,
                DisplayDecimals = 0,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 2000
            });
            
            // This is the only entry with ComplianceType.NO, covering 0 to 250 ppm at 1 decimal.
            Sensors.Add(new SensorWithErrorDefinition{ ComplianceType = ComplianceType.NO,
                ID = 21,
                MolecularWeight = 30.01,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                Label = "NO",
                Gas = "NO",
                AlarmType = 0xA3A3,
                ConversionDecimals = 1,
                DisplayDecimals = 1,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 250
            });
            
            Sensors.Add(new SensorWithErrorDefinition{ ComplianceType = ComplianceType.HCL,
                ID = 22,
                MolecularWeight = 36.458,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                Label = "HCl",
                Gas = "HCl",
                AlarmType = 0xA3A3,
                ConversionDecimals = 0,
                DisplayDecimals = 0,
                Offset = 0,
                Units = "ppm",
                Minimum = 10,
                Maximum = 100
            });
            
            // This ETO entry has Gas "ETO". IDs 64 to 66 share ComplianceType.ETO but use Gas
            // "C₂H₄O", so a match on Gas finds this entry apart from those three.
            Sensors.Add(new SensorWithErrorDefinition{ ComplianceType = ComplianceType.ETO,
                ID = 23,
                MolecularWeight = 1,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                Label = "ETO",
                Gas = "ETO",
                AlarmType = 0xA3A3,
                ConversionDecimals = 0,
                DisplayDecimals = 0,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 100
            });
            
            // This is the only ACN entry, covering 0 to 100 ppm at 1 decimal.
            Sensors.Add(new SensorWithErrorDefinition{ ComplianceType = ComplianceType.ACN,
                ID = 24,
                MolecularWeight = 41.05,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                Label = "ACN",
                Gas = "ACN",
                AlarmType = 0xA3A3,
                ConversionDecimals = 1,
                DisplayDecimals = 1,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 100
            });
            
            // This VOC entry covers 0 to 650 ppm at 2 decimals.
            Sensors.Add(new SensorDefinition{ ComplianceType = ComplianceType.VOC,
                ID = 25,
                MolecularWeight = 1,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                Label = "VOC",
                Gas = "VOC",
                AlarmType = 0xA3A3,
                ConversionDecimals = 2,
                DisplayDecimals = 2,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 650
            });
            
            // Units is "%" with a 0 to 100 range, while the other CO₂ entries use "ppm".
            // UnitsOptions still offers ppm and mg, as with ID 42.
            Sensors.Add(new SensorWithErrorDefinition{ ComplianceType = ComplianceType.CO2,
                ID = 26,
                MolecularWeight = 44.01,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                NeedsZeroGas = true,
                Label = "CO₂",
                Gas = "CO₂",
                AlarmType = 0xA3A3,
                ConversionDecimals = 1,
                DisplayDecimals = 1,
                Offset = 0,
                Units = "%",
                Minimum = 0,
                Maximum = 100
            });
            
            // The HCHO entries are IDs 27, 55 and 60. IDs 27 and 55 carry the same values apart
            // from ID and type: SensorWithErrorDefinition here, SensorDefinition there. ID 60
            // covers 0 to 100 at 1 decimal.
            Sensors.Add(new SensorWithErrorDefinition{ ComplianceType = ComplianceType.HCHO,
                ID = 27,
                MolecularWeight = 30.01,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                Label = "HCHO",
                Gas = "HCHO",
                AlarmType = 0xA3A3,
                ConversionDecimals = 2,
                DisplayDecimals = 2,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 10
            });
            
            // This entry has the same values as IDs 3 and 13 but does not set
            // FreshAirConcentration.
            Sensors.Add(new SensorWithErrorDefinition{ ComplianceType = ComplianceType.CO,
                ID = 32,
                MolecularWeight = 28.011,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                Label="CO",
                Gas = "CO",
                AlarmType = 0xA3A3,
                ConversionDecimals = 0,
                DisplayDecimals = 0,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 2000
            });
            
            // This entry is added before ID 34 and after ID 32, so the list is not sorted by ID
            // here either. ConversionDecimals is -1 with a 0 to 10000 ppm range.
            Sensors.Add(new SensorWithErrorDefinition{ ComplianceType = ComplianceType.CO2,
                ID = 39,
                MolecularWeight = 44.01,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                NeedsZeroGas = true,
                Label = "CO₂",
                Gas = "CO₂",
                AlarmType = 0xA3A3,
                ConversionDecimals = -1,
                DisplayDecimals = 0,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 10000
            });
            
            // This is the only CO entry with a negative ConversionDecimals (-1). It also has the
            // narrowest CO range, 0 to 500 ppm.
            Sensors.Add(new SensorWithErrorDefinition{ ComplianceType = ComplianceType.CO,
                ID = 34,
                MolecularWeight = 28.011,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                Label="CO",
                Gas = "CO",
                AlarmType = 0xA3A3,
                ConversionDecimals = -1,
                DisplayDecimals = 0,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 500
            });
            
            // With a 0 to 20 ppm range at 2 decimals, this is the narrowest VOC entry.
            Sensors.Add(new SensorDefinition{ ComplianceType = ComplianceType.VOC,
                ID = 40,
                MolecularWeight = 1,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                Label = "VOC",
                Gas = "VOC",
                AlarmType = 0xA3A3,
                ConversionDecimals = 2,
                DisplayDecimals = 2,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 20
            });
            
            // This plain SensorDefinition shares the 0 to 50 ppm range with ID 9 but shows 2
            // decimals.
            Sensors.Add(new SensorDefinition{ ComplianceType = ComplianceType.SO2,
                ID = 35,
                MolecularWeight = 64.06,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                Label = "SO₂",
                Gas = "SO₂",
                AlarmType = 0xA3A3,
                ConversionDecimals = 2,
                DisplayDecimals = 2,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 50
            });
            
            // Unlike IDs 15 and 57, this PH₃ entry spans 0 to 2000 ppm with 0 decimals.
            Sensors.Add(new SensorWithErrorDefinition{ ComplianceType = ComplianceType.PH3,
                ID = 41,
                MolecularWeight = 33.99758,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                Label = "PH₃",
                Gas = "PH₃",
                AlarmType = 0xA3A3,
                ConversionDecimals = 0,
                DisplayDecimals = 0,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 2000
            });
            
            // Units is "mg/m³" while UnitsOptions still lists ppm and mg, so
            // Units and UnitsOptions are set independently.
            Sensors.Add(new SensorWithErrorDefinition{ ComplianceType = ComplianceType.THT,
                ID = 42,
                MolecularWeight = 88.1,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                Label = "THT",
                Gas = "THT",
                AlarmType = 0xA3A3,
                ConversionDecimals = 1,
                DisplayDecimals = 1,
                Offset = 0,
                Units = "mg/m³",
                Minimum = 0,
                Maximum = 50
            });
            
            // Only ppm is offered here, unlike IDs 5, 26 and 39, which also list
            // mg. A units chooser built from UnitsOptions gets a single choice for this
            // sensor.
            Sensors.Add(new SensorWithErrorDefinition{ ComplianceType = ComplianceType.CO2,
                ID = 43,
                MolecularWeight = 44.01,
                FreshAirConcentration = 0,
                UnitsOptions = new[] {SensorUnits.ppm},
                NeedsZeroGas = true,
                Label = "CO₂",
                Gas = "CO₂",
                AlarmType = 0xA3A3,
                ConversionDecimals = -1,
                DisplayDecimals = 0,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 50000
            });
            
            // This is the first of four entries (IDs 44, 47, 48, 49) that set DefaultAlarms, each
            // with exactly five values. Every other entry leaves DefaultAlarms at its initial
            // value. Apart from DefaultAlarms, this entry matches ID 2.
            Sensors.Add(new SensorWithErrorDefinition{ ComplianceType = ComplianceType.O2,
                hasFilterTest = true,
                ID = 44,
                FreshAirConcentration = 20.9,
                MolecularWeight = 31.9988,
                UnitsOptions = new[] {SensorUnits.percentvol},
                CanCalibrateWithN2 = true,
                Label = "O₂",
                Gas = "O₂",
                AlarmType = 0xFF1D,
                ConversionDecimals = 1,
                DisplayDecimals = 1,
                Offset = 0,
                Units = "%Vol",
                Minimum = 0,
                Maximum = 25,
                DefaultAlarms = new double[]{
                    30,
                    19.5,
                    23.5,
                    30,
                    30,
                }
            });
            
            // This VOC entry covers 0 to 1000 ppm at 1 decimal.
            Sensors.Add(new SensorDefinition{ ComplianceType = ComplianceType.VOC,
                ID = 45,
                MolecularWeight = 1,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                Label = "VOC",
                Gas = "VOC",
                AlarmType = 0xA3A3,
                ConversionDecimals = 1,
                DisplayDecimals = 1,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 1000
            });
            
            // This VOC entry covers 0 to 10000 ppm at 0 decimals.
            Sensors.Add(new SensorDefinition{ ComplianceType = ComplianceType.VOC,
                ID = 46,
                MolecularWeight = 1,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                Label = "VOC",
                Gas = "VOC",
                AlarmType = 0xA3A3,
                ConversionDecimals = 0,
                DisplayDecimals = 0,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 10000
            });
            
            // This is the only H₂S entry built as a plain SensorDefinition, and the only one that
            // sets DefaultAlarms. Its five values stay within the 0 to 500 Maximum.
            Sensors.Add(new SensorDefinition{ ComplianceType = ComplianceType.H2S,
                ID = 47,
                MolecularWeight = 34.076,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                Label = "H₂S",
                Gas = "H₂S",
                AlarmType = 0xA3A3,
                ConversionDecimals = 1,
                DisplayDecimals = 1,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 500,
                DefaultAlarms = new double[] {
                    10,
                    15,
                    50,
                    15,
                    10
                }
            });
            
            // Of the three SO₂ entries, only this one sets DefaultAlarms and covers 0 to 100 ppm.
            // Two of its five alarm values (0.3) have one decimal, which matches DisplayDecimals
            // 1.
            Sensors.Add(new SensorDefinition{ ComplianceType = ComplianceType.SO2,
                ID = 48,
                MolecularWeight = 64.06,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                Label = "SO₂",
                Gas = "SO₂",
                AlarmType = 0xA3A3,
                ConversionDecimals = 1,
                DisplayDecimals = 1,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 100,
                DefaultAlarms = new double[] {
                    5,
                    10,
                    100,
                    0.3,
                    0.3
                }
            });
            
            // 2_000 uses the C# digit separator and equals 2000, the same as Maximum. This is the
            // only CO entry built as a plain SensorDefinition and the only one with DefaultAlarms.
            Sensors.Add(new SensorDefinition{ ComplianceType = ComplianceType.CO,
                ID = 49,
                MolecularWeight = 28.011,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                Label = "CO",
                Gas = "CO",
                AlarmType = 0xA3A3,
                ConversionDecimals = 0,
                DisplayDecimals = 0,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 2000,
                DefaultAlarms = new double[]{
                    35,
                    200,
                    2_000,
                    100,
                    20
                }
            });
            
            // IDs 50 and 51 are the only AllGasSensorDefinition entries and the only ones with
            // ComplianceType.ALL.
            Sensors.Add(new AllGasSensorDefinition{ ComplianceType = ComplianceType.ALL,
                ID = 50,
                MolecularWeight = 1,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                Label = "Xs (low)",
                Gas = "All",
                AlarmType = 0xA3A3,
                ConversionDecimals = 2,
                DisplayDecimals = 2,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 10
            });
            
            // This shares ComplianceType.ALL and Gas "All" with ID 50. The Label, decimals and
            // range (0 to 1000 with 1 decimal, against 0 to 10 with 2) are what separate the two.
            Sensors.Add(new AllGasSensorDefinition{ ComplianceType = ComplianceType.ALL,
                ID = 51,
                MolecularWeight = 1,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                Label = "Xs",
                Gas = "All",
                AlarmType = 0xA3A3,
                ConversionDecimals = 1,
                DisplayDecimals = 1,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 1000
            });
            
            // This H₂ entry covers 0 to 1000 ppm at 0 decimals with AlarmType 0xA3A3, unlike ID
            // 18.
            Sensors.Add(new SensorDefinition{ ComplianceType = ComplianceType.H2,
                ID = 52,
                MolecularWeight = 2.016,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                Label = "H₂",
                Gas = "H₂",
                AlarmType = 0xA3A3,
                ConversionDecimals = 0,
                DisplayDecimals = 0,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 1000
            });
            
            // This is the only CH₄S entry, covering 0 to 100 ppm at 1 decimal.
            Sensors.Add(new SensorDefinition{ ComplianceType = ComplianceType.CH4S,
                ID = 53,
                MolecularWeight = 48.11,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                Label = "CH₄S",
                Gas = "CH₄S",
                AlarmType = 0xA3A3,
                ConversionDecimals = 1,
                DisplayDecimals = 1,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 100
            });
            
            // This NO₂ entry covers 0 to 50 ppm at 1 decimal, against ID 10's 0 to 20 ppm at 2.
            Sensors.Add(new SensorDefinition{ ComplianceType = ComplianceType.NO2,
                ID = 54,
                MolecularWeight = 46.0055,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                Label = "NO₂",
                Gas = "NO₂",
                AlarmType = 0xA3A3,
                ConversionDecimals = 1,
                DisplayDecimals = 1,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 50
            });
            
            // Apart from ID and type, this HCHO entry repeats the values of ID 27.
            Sensors.Add(new SensorDefinition{ ComplianceType = ComplianceType.HCHO,
                ID = 55,
                MolecularWeight = 30.01,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                Label = "HCHO",
                Gas = "HCHO",
                AlarmType = 0xA3A3,
                ConversionDecimals = 2,
                DisplayDecimals = 2,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 10
            });
            
            // The two HCN entries are IDs 17 and 56. This one is a plain SensorDefinition covering
            // 0 to 50 ppm, while ID 17 covers 0 to 100.
            Sensors.Add(new SensorDefinition{ ComplianceType = ComplianceType.HCN,
                ID = 56,
                MolecularWeight = 27.0253,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                Label = "HCN",
                Gas = "HCN",
                AlarmType = 0xA3A3,
                ConversionDecimals = 1,
                DisplayDecimals = 1,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 50
            });
            
            // This PH₃ entry covers 0 to 100 ppm at 2 decimals.
            Sensors.Add(new SensorDefinition{ ComplianceType = ComplianceType.PH3,
                ID = 57,
                MolecularWeight = 33.99758,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                Label = "PH₃",
                Gas = "PH₃",
                AlarmType = 0xA3A3,
                ConversionDecimals = 2,
                DisplayDecimals = 2,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 100
            });
            
            // ConversionDecimals -2 with DisplayDecimals 0 is the same pairing as ID 5. Here it
            // goes with a 0 to 20000 ppm range, the widest of the H₂ entries.
            Sensors.Add(new SensorDefinition{ ComplianceType = ComplianceType.H2,
                ID = 58,
                MolecularWeight = 2.016,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                Label = "H₂",
                Gas = "H₂",
                AlarmType = 0xA3A3,
                ConversionDecimals = -2,
                DisplayDecimals = 0,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 20000
            });
            
            // This is the only HF entry, covering 0 to 100 ppm at 2 decimals.
            Sensors.Add(new SensorDefinition{ ComplianceType = ComplianceType.HF,
                ID = 59,
                MolecularWeight = 20.01,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                Label = "HF",
                Gas = "HF",
                AlarmType = 0xA3A3,
                ConversionDecimals = 2,
                DisplayDecimals = 2,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 100
            });
            
            // This HCHO entry covers 0 to 100 ppm at 1 decimal, ten times the range of IDs 27 and
            // 55.
            Sensors.Add(new SensorDefinition{ ComplianceType = ComplianceType.HCHO,
                ID = 60,
                MolecularWeight = 30.01,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                Label = "HCHO",
                Gas = "HCHO",
                AlarmType = 0xA3A3,
                ConversionDecimals = 1,
                DisplayDecimals = 1,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 100
            });
            
            // Only ppm is offered for O₃, with a 0 to 5 ppm range shown to 2 decimals,
            // so the smallest shown step is 0.01 ppm.
            Sensors.Add(new SensorDefinition{ ComplianceType = ComplianceType.O3,
                ID = 61,
                MolecularWeight = 47.998,
                UnitsOptions = new[] {SensorUnits.ppm},
                Label = "O₃",
                Gas = "O₃",
                AlarmType = 0xA3A3,
                ConversionDecimals = 2,
                DisplayDecimals = 2,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 5
            });
            
            // Unlike ID 16, this Cl₂ entry shows 1 decimal, and it sets FreshAirConcentration
            // explicitly to 0.
            Sensors.Add(new SensorDefinition{ ComplianceType = ComplianceType.CL2,
                ID = 62,
                FreshAirConcentration = 0,
                MolecularWeight = 70.906,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                Label = "Cl₂",
                Gas = "Cl₂",
                AlarmType = 0xA3A3,
                ConversionDecimals = 1,
                DisplayDecimals = 1,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 50
            });
            
            // Apart from the ID, this NH₃ entry carries the same values as ID 11.
            Sensors.Add(new SensorWithErrorDefinition{ ComplianceType = ComplianceType.NH3,
                ID = 63,
                FreshAirConcentration = 0,
                MolecularWeight = 17.02,
                UnitsOptions = new[] {SensorUnits.ppm, SensorUnits.mg},
                Label = "NH₃",
                Gas = "NH₃",
                AlarmType = 0xA3A3,
                ConversionDecimals = 1,
                DisplayDecimals = 1,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 100
            });
            
            // IDs 64, 65 and 66 share ComplianceType.ETO, Gas "C₂H₄O", ppm-only units and 1
            // decimal. Only the Label suffix (A, B, C) and the range (10, 200, 1000 ppm) separate
            // them.
            Sensors.Add(new SensorDefinition{ ComplianceType = ComplianceType.ETO,
                ID = 64,
                MolecularWeight = 1,
                UnitsOptions = new[] {SensorUnits.ppm},
                Label = "ETO A",
                Gas = "C₂H₄O",
                AlarmType = 0xA3A3,
                ConversionDecimals = 1,
                DisplayDecimals = 1,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 10
            });
            
            // This ETO entry covers 0 to 200 ppm.
            Sensors.Add(new SensorDefinition{ ComplianceType = ComplianceType.ETO,
                ID = 65,
                MolecularWeight = 1,
                UnitsOptions = new[] {SensorUnits.ppm},
                Label = "ETO B",
                Gas = "C₂H₄O",
                AlarmType = 0xA3A3,
                ConversionDecimals = 1,
                DisplayDecimals = 1,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 200
            });
            
            // This ETO entry covers 0 to 1000 ppm, the widest of the three C₂H₄O entries.
            Sensors.Add(new SensorDefinition{ ComplianceType = ComplianceType.ETO,
                ID = 66,
                MolecularWeight = 1,
                UnitsOptions = new[] {SensorUnits.ppm},
                Label = "ETO C",
                Gas = "C₂H₄O",
                AlarmType = 0xA3A3,
                ConversionDecimals = 1,
                DisplayDecimals = 1,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 1000
            });
            
            // IDs 67 and 68 share Gas "ClO₂" and differ in range (1 against 100 ppm).
            Sensors.Add(new SensorWithErrorDefinition{ ComplianceType = ComplianceType.ClO2,
                ID = 67,
                FreshAirConcentration = 0,
                MolecularWeight = 67.45,
                UnitsOptions = new[] {SensorUnits.ppm},
                Label = "ClO₂",
                Gas = "ClO₂",
                AlarmType = 0xA3A3,
                ConversionDecimals = 1,
                DisplayDecimals = 1,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 1
            });
            
            // Apart from the ID, this entry differs from ID 67 only in Maximum (100 against 1).
            Sensors.Add(new SensorWithErrorDefinition{ ComplianceType = ComplianceType.ClO2,
                ID = 68,
                FreshAirConcentration = 0,
                MolecularWeight = 67.45,
                UnitsOptions = new[] {SensorUnits.ppm},
                Label = "ClO₂",
                Gas = "ClO₂",
                AlarmType = 0xA3A3,
                ConversionDecimals = 1,
                DisplayDecimals = 1,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 100
            });
            
            // This is the only AsH₃ entry; like ID 67 it covers 0 to 1 ppm at 1 decimal.
            Sensors.Add(new SensorWithErrorDefinition{ ComplianceType = ComplianceType.AsH3,
                ID = 69,
                FreshAirConcentration = 0,
                MolecularWeight = 77.95,
                UnitsOptions = new[] {SensorUnits.ppm},
                Label = "AsH₃",
                Gas = "AsH₃",
                AlarmType = 0xA3A3,
                ConversionDecimals = 1,
                DisplayDecimals = 1,
                Offset = 0,
                Units = "ppm",
                Minimum = 0,
                Maximum = 1
            });
            
            // This is the last entry added. It differs from IDs 2 and 44 in having
            // ConversionDecimals 2 against DisplayDecimals 1, so its ConversionDecimals is one
            // more than the number of decimals shown.
            Sensors.Add(new SensorWithErrorDefinition{ ComplianceType = ComplianceType.O2,
                hasFilterTest = true,
                ID = 70,
                FreshAirConcentration = 20.9,
                MolecularWeight = 31.9988,
                UnitsOptions = new[] {SensorUnits.percentvol},
                Label = "O₂",
                Gas = "O₂",
                CanCalibrateWithN2 = true,
                AlarmType = 0xFF1D,
                ConversionDecimals = 2,
                DisplayDecimals = 1,
                Offset = 0,
                Units = "%Vol",
                Minimum = 0,
                Maximum = 25
            });
        }
    }
}
