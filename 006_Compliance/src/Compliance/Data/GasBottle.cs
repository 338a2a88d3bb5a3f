/*
 * Keeps a gas cylinder as a SQLite-net row whose component gases live in a separate BottleGas
 * table keyed by the bottle's ID. Save, Delete and the Load methods handle the bottle row and its
 * gases together, and the loads fill the in-memory Gasses list that MixLabel, IsPureN2 and
 * GetPacked read. GetPacked and FromPacked map a bottle to and from a 134-character fixed-width
 * packet whose last four characters must match the start of a hash of the first 130. Save writes
 * the bottle row before its gases so that the ID they point at is known.
 */
using System.Text;
using System.Collections.Generic;
using System;
using SQLite;
using Xamarin.Forms;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Linq;
using System.Globalization;

namespace Compliance.Data
{
    public class GasBottle : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields for the stored columns; the properties below read and write them directly
        /// and never raise PropertyChanged.
        /// </summary>
        private string _Name;
        private string _PortNumber;
        private string _LotNumber;
        private DateTime _ExpireDate;
        private int _Volume;
        private int _PressureWarning;
        private int _MaxPressure;
        private int _Precision;
        private bool _UseForCO2Zero;

        public GasBottle()
        {
            // A new bottle starts with an expiry one month ahead of the current local time.
            ExpireDate = DateTime.Now.AddMonths(1);
        }

        #region INotifyPropertyChanged Implementation
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged with the calling member's name, and does nothing when there are
        /// no subscribers.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged == null)
                return;

            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        public async Task Save()
        {
            // A non-zero ID means the row already exists, so its stored gases are removed before
            // the update and the current list is written in their place.
            if (ID != 0)
            {
                await BottleGas.Delete(ID);//删除原有气体
                await Database.Instance.DB.UpdateAsync(this);
            }
            else
                await Database.Instance.DB.InsertAsync(this);

            // After InsertAsync, SQLite-net has set the auto-increment ID, so every gas gets this
            // bottle's key; clearing each gas ID makes the list replace, not keep, the removed
            // rows.
            foreach (var g in Gasses)
            {
                g.ID = 0;
                g.BottleID = ID;
                await g.Save();
            }
        }

        public static async Task<int> CountAll()
        {
            return await Database.Instance.DB.Table<GasBottle>().CountAsync();
        }

        /// <summary>
        /// Load all GasBottles, including the sub Gasses
        /// </summary>
        /// <returns></returns>
        public static async Task<List<GasBottle>> LoadAll()
        {
            var items = await Database.Instance.DB.Table<GasBottle>().ToListAsync();
            foreach (GasBottle bottle in items)
                await bottle.LoadGasses();
            return items;
        }

        /// <summary>
        /// Load, including the sub Gasses
        /// </summary>
        /// <returns></returns>
        public static async Task<GasBottle> Load(int id)
        {
            // Returns null when no row has this ID, and the gases are then not loaded.
            var ret = await Database.Instance.DB.Table<GasBottle>().Where(f => f.ID == id).FirstOrDefaultAsync();
            if (ret != null)
                await ret.LoadGasses();
            return ret;
        }

        /// <summary>
        /// Load, including the sub Gasses
        /// </summary>
        /// <returns></returns>
        public static async Task<GasBottle> LoadCO2ZeroBottle()
        {
            // If several bottles are flagged, the query returns whichever flagged row it finds
            // first.
            var ret = await Database.Instance.DB.Table<GasBottle>().FirstOrDefaultAsync(f=>f.UseForCO2Zero==true);
            if (ret != null)
                await ret.LoadGasses();
            return ret;
        }

        public bool IsPureN2
        {
            get
            {
                // A null list gives false, but an empty list gives true, because the loop never
                // runs.
                if (Gasses == null)
                    return false;

                foreach (var g in Gasses)
                {
                    if (g.ASCIIGasName != "N2")
                        return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Load just the Gasses
        /// </summary>
        /// <returns></returns>
        public async Task<List<BottleGas>>LoadGasses()
        {
            // In enforcer mode, a bottle with no assigned port keeps its current ShowPortNumber
            // value; only a found port sets it and fills the label and port number.
            if (ComplianceData.Globals.IsEnforcer)
            {
                EnforcerPorts port = await EnforcerPorts.LoadForBottle(ID);
                if (port != null)
                {
                    ShowPortNumber = true;
                    PortNumberAsLabel = string.Format(Language.ResX.AppResources.PortNumber, port.Port);
                    EnforcerPort = port.Port;
                }
            }
            else
                ShowPortNumber = false;

            // Replaces Gasses with the stored rows, never leaving it null, so later reads need no
            // null check.
            Gasses = await BottleGas.Load(ID);
            if (Gasses == null)
                Gasses = new List<BottleGas>();
            return Gasses;
        }

        public async Task Delete()
        {
            // Only a saved bottle (ID above zero) touches the database; its gases are removed
            // before the bottle row.
            if (ID > 0)
            {
                await BottleGas.Delete(ID); //remove the sub gasses
                await Database.Instance.DB.DeleteAsync(this);
            }
        }

        public void AddGas(BottleGas gas)
        {
            if (Gasses == null)
                Gasses = new List<BottleGas>();
            Gasses.Add(gas);
        }

        // Properties ********************************

        [PrimaryKey, AutoIncrement]
        public int ID { get; set; }

        public string Name
        {
            get => _Name;
            set => _Name = value;
        }

        public string PortNumber
        {
            get => _PortNumber;
            set => _PortNumber = value;
        }

        public string LotNumber
        {
            get => _LotNumber;
            set => _LotNumber = value;
        }

        public DateTime ExpireDate
        {
            get => _ExpireDate;
            set => _ExpireDate = value;
        }

        public int Volume
        {
            get => _Volume;
            set => _Volume = value;
        }

        public int PressureWarning
        {
            get => _PressureWarning;
            set => _PressureWarning = value;
        }

        public int MaxPressure
        {
            get => _MaxPressure;
            set => _MaxPressure = value;
        }

        public int Precision
        {
            get => _Precision;
            set => _Precision = value;
        }

        public bool UseForCO2Zero
        {
            get => _UseForCO2Zero;
            set => _UseForCO2Zero = value;
        }

        // Non DB Properties ********************************

        [Ignore]
        public bool ShowPortNumber {get;set; }

        /// <summary>
        /// Label for the PortNumber if Enforcer
        /// </summary>
        [Ignore]
        public string PortNumberAsLabel { get; set; }

        /// <summary>
        /// Ignored properties are not database columns; they are filled by LoadGasses or by
        /// callers.
        /// </summary>
        [Ignore]
        public int EnforcerPort { get; set; }

        [Ignore]
        public string MixLabel
        {
            get
            {
                if (Gasses == null || Gasses.Count == 0)
                    return "";
                // Entries are joined with the culture's list separator plus a space, so with ","
                // two non-balance gases give "c1 u1 n1, c2 u2 n2".
                string sep = CultureInfo.CurrentCulture.TextInfo.ListSeparator;
                StringBuilder ret = new StringBuilder();
                foreach (var g in Gasses)
                {
                    // The balance gas is left out of the label.
                    if (!g.IsBalanceGas)
                    {
                        if (ret.Length > 0)
                            ret.Append(sep + " ");
                        ret.Append(g.ConcentrationAsString + " " + g.Units + " " + g.GasName);
                    }
                }
                return ret.ToString();
            }
        }

        [Ignore]
        public List<BottleGas> Gasses{ get; set; }

        // GetPacked, FromPacked ************************
        // ======================================================================
        public static GasBottle FromPacked(string p)
        {
            GasBottle ret;
            // Layout: name 0-14, port 15-26, lot 27-38, expiry 39-42, five 14-character gas slots
            // 43-112, balance gas 113-115, precision 116, volume 117-120, max pressure 121-124,
            // precision 125-126, warning 127-129, hash 130-133.
            if (p.Length != 134)
            {
                ComplianceDebug.Log.Debug("Wrong packet length: " + p.Length);
                return null;
            }
            // The first four hash characters of the 130-character body must match the trailing
            // four, or the packet is rejected with null.
            if (!ComplianceCloud.Hasher.GenerateHash(new object[] { p.Substring(0, 130) }).Substring(0, 4).Equals(p.Substring(130, 4)))
            {
                ComplianceDebug.Log.Debug("Bad hash");
                return null;
            }

            ret = new GasBottle();
            // GetPacked left-pads text fields with spaces, so Trim recovers the value.
            ret.Name = p.Substring(0, 15).Trim();
            ret.PortNumber = p.Substring(15, 12).Trim();
            ret.LotNumber = p.Substring(27, 12).Trim();
            string t = p.Substring(39, 4);
            // The four MMyy characters get a "01" day prefix, so a valid expiry always parses as
            // the first of its month; a failed parse falls back to the current time.
            t = "01" + t;
            if (DateTime.TryParseExact(t, "ddMMyy", CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime d))
                ret.ExpireDate = d;
            else
                ret.ExpireDate = DateTime.Now;

            // extract gasses
            ret.Gasses = new List<BottleGas>();
            for (int i = 0; i < 5; i++)
            {
                // Slot i starts at 43 + 14*i; for i = 2 that is name 71-78, concentration 79-83
                // and unit 84.
                string name = p.Substring(43 + i * 14, 8).Trim();
                string next = p.Substring(51 + i * 14, 5).Trim();
                string units = p.Substring(56 + i * 14, 1).Trim();
                if (!String.IsNullOrEmpty(name))
                {
                    // Blank slots and names not in GasOptions are skipped, and an unparsable
                    // concentration becomes 0.
                    var g = BottleGas.GasOptions().FirstOrDefault(f => f.ASCIIGasName == name);
                    if (g != null)
                    {
                        if(double.TryParse(next,NumberStyles.Any,CultureInfo.InvariantCulture,out double conc))
                            g.Concentration = conc;
                        else
                            g.Concentration = 0;
                        g.Units = g.DecodeUnits(units);
                        g.IsBalanceGas = false;
                        ret.Gasses.Add(g);
                    }
                }
            }
            // The balance gas is matched the same way; an unknown or blank name adds no balance
            // gas.
            string bal = p.Substring(113, 3).Trim();
            var b = BottleGas.GasOptions().FirstOrDefault(f => f.ASCIIGasName == bal);
            if (b != null)
            {
                b.IsBalanceGas = true;
                ret.Gasses.Add(b);
            }

            // A non-blank single character here sets the precision, with a non-digit giving 1;
            // GetPacked always writes a space here, so this field is then ignored.
            string precision = p.Substring(116, 1);
            if (!precision.Equals(" "))
            {
                if (Int32.TryParse(precision, out int prec))
                    ret.Precision = prec;
                else
                    ret.Precision = 1;
            }

            // Int32.TryParse allows surrounding spaces, so space-padded numbers like " 200" parse;
            // a failed parse gives 0.
            if (Int32.TryParse(p.Substring(117, 4), out int vol))
                ret.Volume = vol;
            else
                ret.Volume = 0;

            if (Int32.TryParse(p.Substring(121, 4), out int mp))
                ret.MaxPressure = mp;
            else
                ret.MaxPressure = 0;

            // When the two-digit precision parses, it overrides any value taken from position 116.
            precision = p.Substring(125, 2);
            if (!precision.Equals("  "))
            {
                if (Int32.TryParse(precision, out int prec))
                    ret.Precision = prec;
            }

            // A blank or unparsable warning leaves PressureWarning at 0.
            string warn = p.Substring(127, 3);
            if (!warn.Equals("   "))
            {
                if (Int32.TryParse(warn, out int wNum))
                    ret.PressureWarning = wNum;
            }
            return ret;
        }

        public string GetPacked()
        {
            StringBuilder r = new StringBuilder();
            // Each text field is right-aligned with spaces and cut to its width, so a 20-character
            // name keeps only its first 15.
            r.Append(Name.PadLeft(15).Substring(0, 15));
            r.Append(PortNumber.PadLeft(12).Substring(0, 12));
            r.Append(LotNumber.PadLeft(12).Substring(0, 12));
            // Only month and two-digit year are stored; FromPacked restores the day as 01.
            r.Append(ExpireDate.ToString("MMyy"));

            // Gasses
            int pos = 0;
            // Non-balance gases fill the slots in list order, each taking 14 characters: name 8,
            // concentration 5, unit code 1.
            foreach (var g in Gasses.Where(f => !f.IsBalanceGas))
            {
                r.Append(g.ASCIIGasName.PadLeft(8).Substring(0, 8));
                r.Append(g.ConcentrationAsStringInvariant.PadLeft(5).Substring(0, 5));
                r.Append(g.EncodeUnits.PadLeft(1).Substring(0, 1));
                pos++;
            }
            // Unused slots are filled with 14 spaces, so the balance gas always starts at 113 when
            // there are five or fewer gases.
            for (; pos < 5; pos++)
            {
                r.Append(new string(' ', 14));
            }
            // Balance gas
            var bg = Gasses.FirstOrDefault(f => f.IsBalanceGas);
            if (bg == null)
                r.Append(new string(' ', 3));
            else
                r.Append(bg.ASCIIGasName.PadLeft(3).Substring(0, 3));

            // Position 116, read by FromPacked as the one-character precision, is written blank.
            r.Append(" "); //space between balance gas and volume
            r.Append(Volume.ToString("0000").PadLeft(4).Substring(0, 4));
            // Volume is zero-padded (25 gives "0025") but max pressure is space-padded (200 gives
            // " 200"); values over four digits keep only their leftmost four.
            r.Append(MaxPressure.ToString().PadLeft(4).Substring(0, 4));
            r.Append(Precision.ToString("00").PadLeft(2).Substring(0, 2));
            // The "000" format gives at least three digits (15 gives "015"), and Substring keeps
            // the leftmost three.
            r.Append(PressureWarning.ToString("000").PadLeft(2).Substring(0, 3));

            // Hash at the end
            string hash = ComplianceCloud.Hasher.GenerateHash(new object[] { r.ToString() });
            // Only the first four hash characters are appended, making the packet 134 characters,
            // the length FromPacked requires.
            r.Append(hash.PadRight(4).Substring(0, 4));
            return r.ToString();
        }

    }
}
