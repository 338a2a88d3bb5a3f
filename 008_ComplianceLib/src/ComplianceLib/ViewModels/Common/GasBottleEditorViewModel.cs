/*
 * Backs a screen that creates or edits a gas bottle record: a balance gas, up to five chained
 * component gases, name, lot and part numbers, volume, pressures, precision and a month-year
 * expiry. Open or an NFC NDEF read calls ConfigureUI, which copies a bottle into the backing
 * fields with _loading set and then raises one change notice for every property. Each later edit
 * raises its own property changes and re-queries CanSaveBottle through Save.ChangeCanExecute. Save
 * runs DoSave to copy the fields back into Bottle and store it, and Back picks the next view from
 * the kind of page data given to Open and whether a save happened.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Rg.Plugins.Popup.Services;
using UIBits.Controls;
using Xamarin.Forms;
using Xamarin.Essentials;
using Compliance;
using Compliance.ViewModels;
using Compliance.Interfaces;
using Compliance.Data;
using ComplianceDebug;
using Language.ResX;
using ComplianceLib.ViewModels.CalAndBump;
using ComplianceLib.ViewModels.Common;
using ComplianceLib.ViewModels.Enforcer;
using ComplianceLib.ViewModels.ComplianceModels;
using ComplianceLib.Views.Common;
using ComplianceLib.Views.Enforcer;
using ComplianceLib.Views.ComplianceViews;
using ComplianceLib.Views.CalAndBump;
using ComplianceLib.Helpers;
using ComplianceInterfaces;

using CommonDevice;

namespace ComplianceLib.ViewModels.Common
{
    public class GasBottleEditorViewModel :
		BaseViewWithBackAndNFC
    {
		/// <summary>
		/// Set by DoSave and cleared by ConfigureUI; Back reads it to choose between the
		/// step-selection views and the view the editor was opened from.
		/// </summary>
		bool _bottle_saved = false;
		/// <summary>
		/// The object passed to Open, kept so Back can route by its type and, for a ComplianceView,
		/// hand it on to the next view.
		/// </summary>
		private object _page_data;

		#region Commands
		public Command Save { get; set; }
		public Command ReadNFC { get; set; }

        #endregion
		#region Members
		/// <summary>
		/// True while ConfigureUI fills the backing fields; the Gas0 to Gas4 setters return at once
		/// while it is set, so bound pickers cannot trigger default concentrations or slot resets
		/// mid-load. It stays set across the await on LoadGasses.
		/// </summary>
		private bool _loading = false;
        private double _PressureWarning = 0;
        private double _MaxPressure = 0;
        private bool _AllowForCO2 = false;
        private bool _UseForCO2Zero = false;
        private double _Precision = 1;
		private string _BottleName = null;
		private string _PartNumber = null;
		private double _Volume = 0;
        private BottleGas _BalanceGas = null;
        private BottleGas _Gas0 = null;
        private BottleGas _Gas1 = null;
        private BottleGas _Gas2 = null;
        private BottleGas _Gas3 = null;
        private BottleGas _Gas4 = null;
		private string _LotNumber = null;
        private string _ExpiryDateAsString = "";
		/// <summary>
		/// ExpiryOpened snapshots this into _preEditExpiryDate, and ExpiryCancel writes the
		/// snapshot back through the ExpiryDate setter.
		/// </summary>
		private DateTime _ExpiryDate;
		private DateTime _preEditExpiryDate;
		private double _Gas0Concentration = 0;
		private string _Gas0Units = null;
        private double _Gas1Concentration = 0;
        private string _Gas1Units = null;
        private double _Gas2Concentration = 0;
        private string _Gas2Units = null;
        private double _Gas3Concentration = 0;
        private string _Gas3Units = null;
        private double _Gas4Concentration = 0;
        private string _Gas4Units = null;
		/// <summary>
		/// Built lazily by UnitsOptions and then reused as the fallback unit list for any slot
		/// whose gas is not valid.
		/// </summary>
		private List<string> _UnitsOptions = null;

		#endregion
		#region Constructor

		public GasBottleEditorViewModel() {
			Bottle = new GasBottle();

			Title = AppResources.GasBottle;

			// Leaves the editor for the home view with no save and no check of _page_data.
			Exit = new Command(() => {
				LoadHomeView(true);
			});
			// Opened from a ComplianceView or GasTest, a saved bottle leads to SelectGasBottle for
			// a bump test or SelectCalSteps otherwise, and an unsaved one returns to the opening
			// view; SettingsHomePage returns there, and any other page data goes to the bottle
			// list.
			Back = new Command(() => {
				if (_page_data is ComplianceLib.ViewModels.ComplianceModels.ComplianceView) {
					if(_bottle_saved) {
					    // CommonDevice.Globals.CurrentGasTest is read directly, so this branch
					    // expects a gas test to be in progress.
					    if(CommonDevice.Globals.CurrentGasTest.IsBump) {
						    _pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.CalAndBump.SelectGasBottle>(), _page_data);
					    }
					    else {
						    _pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.CalAndBump.SelectCalSteps>(), _page_data);
					    }
					} else {
						// With nothing saved, the compliance view is reloaded for the current
						// device rather than with _page_data.
						_pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.ComplianceViews.ComplianceView>(),CommonDevice.Globals.CurrentDevice);
					}
				} else if(_page_data is ComplianceLib.ViewModels.CalAndBump.GasTest) {
					if(_bottle_saved) {
					    if(CommonDevice.Globals.CurrentGasTest.IsBump) {
						    _pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.CalAndBump.SelectGasBottle>());
					    }
					    else {
						    _pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.CalAndBump.SelectCalSteps>());
					    }
					} else {
						_pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.CalAndBump.GasTest>());
					}
				} else if(_page_data is ComplianceLib.ViewModels.Enforcer.SettingsHomePage) {
					_pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.Enforcer.SettingsHomePage>());
				} else {
					_pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.Common.GasBottleListView>());
				}
			});
			// The expiry summary is refreshed only after the save has finished. The Yes choice
			// re-runs ConfigureUI with null, giving a fresh blank bottle for another entry.
			Save = new Command(async () => {
				// DoSave stores the bottle and sets _bottle_saved before the prompt appears, so a
				// later Back takes the saved routes.
				await DoSave(true);
				GasBottles.SetEarliestExpiryDate();

				// The other choice opens the bottle list.
				AlertPopup.ShowAlertYesNo(AppResources.EditBottle, AppResources.BottleSaved,0, () => {
					_pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.Common.GasBottleListView>());
				}, () => {
					ConfigureUI(null, false);
				});

			}, () => CanSaveBottle);
			//===============================
			ReadNFC = new Command(() => {
                // The three flags are set first so they are in place when TapForNFC runs; the
                // bottle data arrives later through NDEFMessage.
                WriteNDEF = false;
                ReadNDEF = true;
                IgnoreLid = true;

                TapForNFC.Execute(null);
			});

        }

        #endregion
		#region NFC

        /// <summary>
        /// Returns an empty list, so no device messages are queued for the tap; this editor only
        /// reads NDEF data.
        /// </summary>
        public override List<ICommsMessage> PrepareNFCMessages()
        {
            List<ICommsMessage> my_msgs = new List<ICommsMessage>();
            return my_msgs;
        }

		/// <summary>
		/// Parses the packed NDEF text into a GasBottle and loads it into the form. When called off
		/// the main thread, the parse is queued by BeginInvokeOnMainThread, so base.NDEFMessage can
		/// run before the form changes.
		/// </summary>
		public override void NDEFMessage(string message)
		{
            MainThread.BeginInvokeOnMainThread(
				() => {
					try {
						// A null result leaves the form unchanged, and an exception thrown by
						// FromPacked is logged and also leaves it unchanged.
						var _bottle = GasBottle.FromPacked(message);
						if(_bottle != null) {
							// load_gasses is false so the gases in the parsed bottle are used as
							// they are, with no call to LoadGasses.
							ConfigureUI(_bottle,false);
						}
					} catch(Exception ex) {
						Log.Debug($"Load error {ex.Message}");
					}
				});
			
			base.NDEFMessage(message);
		}

		/// <summary>
		/// Only logs and defers to the base; no form state changes when the NFC session closes.
		/// </summary>
		public override void NFCClosed(ICommsMessage failMessage)
		{
			Log.Debug("NFCClosed");
			Log.Debug("NFCClosed: ReadNDEF");
			base.NFCClosed(failMessage);
		}

        #endregion
		#region Methods

        /// <summary>
        /// Rebuilds Bottle.Gasses from the form on every call: valid slots in order 0 to 4, each
        /// flagged non-balance with its edited concentration and units, then the balance gas last,
        /// flagged as balance. A slot only counts while every earlier slot is valid, so with Gas0
        /// set, Gas1 on "--" and Gas2 set, the list holds Gas0 and the balance gas only. todb false
        /// fills Bottle without storing it but still marks it saved.
        /// </summary>
        async Task DoSave(bool todb) {
			Bottle.Gasses = new List<BottleGas>();
			if(Gas0Valid) {
				Gas0.IsBalanceGas = false;
				Gas0.Concentration = Gas0Concentration;
				Gas0.Units = Gas0Units;
				Bottle.Gasses.Add(Gas0);
			}
			if(Gas1Valid) {
				Gas1.IsBalanceGas = false;
				Gas1.Concentration = Gas1Concentration;
				Gas1.Units = Gas1Units;
				Bottle.Gasses.Add(Gas1);
			}
			if(Gas2Valid) {
				Gas2.IsBalanceGas = false;
				Gas2.Concentration = Gas2Concentration;
				Gas2.Units = Gas2Units;
				Bottle.Gasses.Add(Gas2);
			}
			if(Gas3Valid) {
				Gas3.IsBalanceGas = false;
				Gas3.Concentration = Gas3Concentration;
				Gas3.Units = Gas3Units;
				Bottle.Gasses.Add(Gas3);
			}
			if(Gas4Valid) {
				Gas4.IsBalanceGas = false;
				Gas4.Concentration = Gas4Concentration;
				Gas4.Units = Gas4Units;
				Bottle.Gasses.Add(Gas4);
			}
			BalanceGas.IsBalanceGas = true;
			Bottle.Gasses.Add(BalanceGas);

			// PortNumber receives PartNumber, and ConfigureUI reads PortNumber back into
			// _PartNumber, so the pair round-trips.
			Bottle.Name = BottleName;
			Bottle.LotNumber = LotNumber;
			Bottle.PortNumber = PartNumber;
			Bottle.ExpireDate = ExpiryDate;
			// The int casts truncate toward zero, so a volume of 10.9 is stored as 10 and a
			// precision of 1.5 as 1.
			Bottle.Volume = (int)Volume;
			Bottle.MaxPressure = (int)MaxPressure;
			Bottle.PressureWarning = (int)PressureWarning;
			Bottle.UseForCO2Zero = UseForCO2Zero;
			Bottle.Precision = (int)Precision;

			if(todb) {
				await Bottle.Save();
			}
			_bottle_saved = true;
		}

		#endregion
		#region Properties
        /// <summary>
        /// True only when name, lot and part number are non-empty, volume is non-zero, slot 0 holds
        /// a valid gas with units and a non-zero concentration, every further valid slot has units
        /// and a non-zero concentration, and, in enforcer mode, both pressures are non-zero.
        /// Example: Gas0 valid at 50 ppm but Gas1 valid at concentration 0 gives false. Expiry,
        /// precision and balance gas are not checked.
        /// </summary>
        public bool CanSaveBottle {
            get {
                if(Bottle == null) {
                    return false;
                }
				if (string.IsNullOrEmpty(BottleName)){
					return false;
				}
				if(string.IsNullOrEmpty(LotNumber)) {
                    return false;
                }
				if (string.IsNullOrEmpty(PartNumber)) {
					return false;
				}
                if(Volume == 0) {
                    return false;
                }
				if(!Gas0Valid) {
					return false;
				}
				if (string.IsNullOrEmpty(Gas0Units)) {
					return false;
				}
				if (Gas0Concentration == 0) {
					return false;
				}

				if (Gas1Valid) {
					if(string.IsNullOrEmpty(Gas1Units)) { return false; }
					if(Gas1Concentration == 0) { return false; }
				}
				if (Gas2Valid) {
					if (string.IsNullOrEmpty(Gas2Units)) { return false; }
					if (Gas2Concentration == 0) { return false; }
				}
				if (Gas3Valid) {
					if (string.IsNullOrEmpty(Gas3Units)) { return false; }
					if (Gas3Concentration == 0) { return false; }
				}
				if (Gas4Valid) {
					if (string.IsNullOrEmpty(Gas4Units)) { return false; }
					if (Gas4Concentration == 0) { return false; }
				}
				if (ComplianceData.Globals.IsEnforcer) {
					if(PressureWarning == 0) {
						return false;
					}
					if(MaxPressure == 0) {
						return false;
					}
				}

				return true;
            }
        }

		/// <summary>
		/// Replaced by ConfigureUI on each load; DoSave writes the form fields into it.
		/// </summary>
		public GasBottle Bottle { get; set; }

		/// <summary>
		/// Keeps page_data for Back, then loads the form with load_gasses true so a GasBottle
		/// passed in has LoadGasses awaited before its slots are filled.
		/// </summary>
		public override async void Open(IPageContainer pageContainer, object page_data)
		{
			_page_data = page_data;
			base.Open(pageContainer, page_data);

			ConfigureUI(page_data, true);

		}

		/// <summary>
		/// Resets all five slots and their units to defaults, chooses the bottle from page_data
		/// (null or any non-GasBottle gives a new GasBottle), fills slots from its non-balance
		/// gases, then copies the scalar fields. Backing fields are written directly, so no setter
		/// side effects run. Being async void, a caller regains control at the LoadGasses await and
		/// the rest finishes later.
		/// </summary>
		private async void ConfigureUI(object page_data, bool load_gasses) {
			_loading = true;
			_bottle_saved = false;
            // Slot 0 draws from GasOptionsGas0, which allows N2; slots 1 to 4 draw from
            // GasOptions, which excludes it.
            _Gas0 = GasOptionsGas0.FirstOrDefault();
            _Gas1 = GasOptions.FirstOrDefault();
            _Gas2 = GasOptions.FirstOrDefault();
            _Gas3 = GasOptions.FirstOrDefault();
            _Gas4 = GasOptions.FirstOrDefault();
            // DefaultUnits is read from the first entry of each option list, so ConfigureUI
            // expects both lists to hold at least one entry.
            _Gas0Units = _Gas0.DefaultUnits;
            _Gas1Units = _Gas1.DefaultUnits;
            _Gas2Units = _Gas2.DefaultUnits;
            _Gas3Units = _Gas3.DefaultUnits;
            _Gas4Units = _Gas4.DefaultUnits;
            _Precision = 1.0;
            _BalanceGas = null;

			if(page_data == null) {
				Bottle = new GasBottle();
                _BalanceGas = BalanceGasOptions.FirstOrDefault();
			} else if(page_data is GasBottle) {
				Bottle = page_data as GasBottle;

				if (load_gasses) {
					await Bottle.LoadGasses();
				}
				// The balance gas is found by its flag wherever it sits in Gasses; if none is
				// flagged, the first balance option is used.
				_BalanceGas = Bottle.Gasses.FirstOrDefault(f => f.IsBalanceGas);
				if (_BalanceGas == null) {
					_BalanceGas = BalanceGasOptions.FirstOrDefault();
				}
				// Non-balance gases fill slots in list order and at most five are shown; with
				// three entries, slots 0 to 2 take them and slots 3 and 4 keep the defaults set
				// above.
				var gasses = Bottle.Gasses.Where(f => !f.IsBalanceGas).ToList();

				if (gasses.Count > 0) {
					_Gas0 = gasses[0];
                    _Gas0Concentration = _Gas0.Concentration;
                    _Gas0Units = _Gas0.Units;
				}
				if (gasses.Count > 1) {
					_Gas1 = gasses[1];
					_Gas1Concentration = _Gas1.Concentration;
					_Gas1Units = _Gas1.Units;
				}
				if (gasses.Count > 2) {
					_Gas2 = gasses[2];
					_Gas2Concentration = _Gas2.Concentration;
					_Gas2Units = _Gas2.Units;
				}
				if (gasses.Count > 3) {
					_Gas3 = gasses[3];
					_Gas3Concentration = _Gas3.Concentration;
					_Gas3Units = _Gas3.Units;
				}
				if (gasses.Count > 4) {
					_Gas4 = gasses[4];
					_Gas4Concentration = _Gas4.Concentration;
					_Gas4Units = _Gas4.Units;
				}
			} else {
				Bottle = new GasBottle();
				_BalanceGas = BalanceGasOptions.FirstOrDefault();
			}

			_LotNumber = Bottle.LotNumber;
			_ExpiryDate = Bottle.ExpireDate;
			// Formats as a two-digit month, a slash and a four-digit year; the ExpiryDate setter
			// keeps this string in step on later edits.
			_ExpiryDateAsString = _ExpiryDate.ToString("MM/yyyy");
			_BottleName = Bottle.Name;
			_PartNumber = Bottle.PortNumber;
			_Volume = Bottle.Volume;
			_PressureWarning = Bottle.PressureWarning;
			_MaxPressure = Bottle.MaxPressure;
			_UseForCO2Zero = Bottle.UseForCO2Zero;
			_Precision = Bottle.Precision;

			// An empty property name tells bindings every property changed; it runs while _loading
			// is still true, so any Gas setter called back by a picker during the refresh is
			// ignored.
			OnPropertyChanged(string.Empty);
			_loading = false;
			Xamarin.Forms.DependencyService.Get<IKeyboardHelper>().HideKeyboard();
			// Save's enabled state is then re-evaluated against the loaded values.
			Save.ChangeCanExecute();
		}

		/// <summary>
		/// Like the other scalar setters, a change re-queries Save so CanSaveBottle can enable or
		/// disable it; the pressures only matter in enforcer mode.
		/// </summary>
		public double PressureWarning {
            get { return _PressureWarning; }
            set {
                if(SetProperty(ref _PressureWarning,value)) {
					Save.ChangeCanExecute();
                }
            }
        }
		public double MaxPressure {
            get { return _MaxPressure; }
            set {
				if (SetProperty(ref _MaxPressure, value)) {
					Save.ChangeCanExecute();
				}
            }
        }
        /// <summary>
        /// The getter has side effects: it resets _AllowForCO2 to true, then for any enabled slot
        /// whose gas is CO2 it clears both that flag and UseForCO2Zero, so a bottle holding CO2
        /// cannot be marked for CO2 zeroing. Each Gas setter raises AllowForCO2, so this runs again
        /// after every gas change.
        /// </summary>
        public bool AllowForCO2 {
            get {
                _AllowForCO2 = true;
                if(Gas0Enable && Gas0 != null && Gas0.ASCIIGasName == "CO2") { _AllowForCO2 = false; UseForCO2Zero = false; }
                if(Gas1Enable && Gas1 != null && Gas1.ASCIIGasName == "CO2") { _AllowForCO2 = false; UseForCO2Zero = false; }
                if(Gas2Enable && Gas2 != null && Gas2.ASCIIGasName == "CO2") { _AllowForCO2 = false; UseForCO2Zero = false; }
                if(Gas3Enable && Gas3 != null && Gas3.ASCIIGasName == "CO2") { _AllowForCO2 = false; UseForCO2Zero = false; }
                if(Gas4Enable && Gas4 != null && Gas4.ASCIIGasName == "CO2") { _AllowForCO2 = false; UseForCO2Zero = false; }
                return _AllowForCO2;
            }
            // A value set here is overwritten by the next read of the getter.
            set { SetProperty(ref _AllowForCO2,value); }
        }

        public bool UseForCO2Zero {
            get { return _UseForCO2Zero; }
            set { SetProperty(ref _UseForCO2Zero,value); }
        }
        public double Precision {
            get { return _Precision; }
            set {
				if (SetProperty(ref _Precision, value)) {
					Save.ChangeCanExecute();
				}
            }
        }
        /// <summary>
        /// Always true, so the pressure fields are always shown.
        /// </summary>
        public bool ShowPressures {
            get { return true;
            }
        }
        public string BottleName
		{
			get { return _BottleName; }
			set {
				if (SetProperty(ref _BottleName, value)) {
					Save.ChangeCanExecute();
				}
			}
		}
		public string PartNumber {
			get { return _PartNumber;  }
			set {
				if (SetProperty(ref _PartNumber, value)) {
					Save.ChangeCanExecute();
				}
			}
		}
        public double Volume {
            get { return _Volume; }
            set {
                if(SetProperty(ref _Volume,value)) {
                    Save.ChangeCanExecute();
                }
            }
        }
        /// <summary>
        /// Each call builds a fresh list from BottleGas.GasOptions, keeping only balance gases.
        /// </summary>
        public List<BottleGas> BalanceGasOptions {
            get { return BottleGas.GasOptions().Where(f => f.IsBalanceGas).ToList(); }
        }
        /// <summary>
        /// Component options for slots 1 to 4: non-balance gases other than N2.
        /// </summary>
        public List<BottleGas> GasOptions {
            get { return BottleGas.GasOptions().Where(f => !f.IsBalanceGas && f.ASCIIGasName != "N2").ToList(); }
        }
        public List<BottleGas> GasOptionsGas0 {
            get { return BottleGas.GasOptions().Where(f => !f.IsBalanceGas).ToList(); }
        }
        /// <summary>
        /// A change also refreshes BalanceGasLabel and Save's enabled state.
        /// </summary>
        public BottleGas BalanceGas {
            get { return _BalanceGas; }
            set {
                if(SetProperty(ref _BalanceGas,value)) {
                    OnPropertyChanged("BalanceGasLabel");
                    Save.ChangeCanExecute();
                }
            }
        }
        public string BalanceGasLabel {
            get { if(_BalanceGas == null) { return ""; } return _BalanceGas.GasName; }
        }
        /// <summary>
        /// Slot 0 is always enabled; each later slot depends on the one before.
        /// </summary>
        public bool Gas0Enable {
            get {
                return true;
            }
        }
        /// <summary>
        /// A slot whose gas is named "--" does not count as valid.
        /// </summary>
        public bool Gas0Valid {
            get { return Gas0 != null && Gas0.GasName != "--"; }
        }
        /// <summary>
        /// Ignored while _loading. On a change it refreshes the unit list, then either resets Gas1
        /// to its first option when the new gas is "--" or copies in the gas's default
        /// concentration and units. The notices that follow make bindings re-read AllowForCO2 and
        /// EnableBalanceGas, whose getters have side effects.
        /// </summary>
        public BottleGas Gas0 {
            get { return _Gas0; }
            set {
				if (_loading) return;
                if(SetProperty(ref _Gas0,value)) {
					OnPropertyChanged("UnitsOptions0");
					if (_Gas0.GasName == "--") {
                        Gas1 = GasOptions.FirstOrDefault();
                    } else {
                        Gas0Concentration = _Gas0.DefaultConcentration;
                        Gas0Units = _Gas0.DefaultUnits;
                    }
                    OnPropertyChanged("Gas0Label");
                    OnPropertyChanged("Gas0Valid");
                    OnPropertyChanged("Gas0Maximum");
                    OnPropertyChanged("Gas1Enable");
                    OnPropertyChanged("AllowForCO2");
                    OnPropertyChanged("EnableBalanceGas");
					Save.ChangeCanExecute();
				}
            }
        }

        /// <summary>
        /// Upper bound for the slot's concentration: 100 when the units start with "%", which
        /// covers both %LEL and %VOL, otherwise the gas's own Maximum; an invalid slot gives 9999.
        /// </summary>
        public double Gas0Maximum {
            get {
                if(Gas0Valid) {
                    if(!string.IsNullOrEmpty(Gas0Units) && Gas0Units.StartsWith("%")) {
                        return 100;
                    }
					return Gas0.Maximum;
                }
                return 9999;
            }
        }
        public string Gas0Label {
            get { if(_Gas0 == null) { return ""; } return _Gas0.GasName; }
        }

        /// <summary>
        /// Slot 1 opens only when slot 0 holds a gas other than "--" and N2; with N2 in slot 0,
        /// EnableBalanceGas also resets the other slots.
        /// </summary>
        public bool Gas1Enable {
            get {
                return (Gas0 != null && Gas0.GasName != "--" && Gas0.ASCIIGasName != "N2");
            }
        }
        public bool Gas1Valid {
            get { return Gas1Enable && Gas1 != null && Gas1.GasName != "--"; }
        }
        /// <summary>
        /// Same pattern as Gas0: choosing "--" resets Gas2, and since each setter resets the next,
        /// this can run down the chain to Gas4.
        /// </summary>
        public BottleGas Gas1 {
            get { return _Gas1; }
			set {
				if (_loading) return;
				if (SetProperty(ref _Gas1, value)) {
					OnPropertyChanged("UnitsOptions1");
					if (_Gas1.GasName == "--") {
                        Gas2 = GasOptions.FirstOrDefault();
                    } else {
						Gas1Concentration = _Gas1.DefaultConcentration;
						Gas1Units = _Gas1.DefaultUnits;
                    }
					OnPropertyChanged("Gas1Label");
					OnPropertyChanged("Gas1Valid");
                    OnPropertyChanged("Gas1Maximum");
					OnPropertyChanged("Gas2Enable");
                    OnPropertyChanged("AllowForCO2");
					Save.ChangeCanExecute();
				}
			}
		}
		public double Gas1Maximum {
			get {
				if (Gas1Valid) {
					if(!string.IsNullOrEmpty(Gas1Units) && Gas1Units.StartsWith("%")) {
						return 100;
					}
					return Gas1.Maximum;
				}
				return 9999;
			}
		}
		public string Gas1Label {
			get { if (_Gas1 == null) { return ""; } return _Gas1.GasName; }
		}

		/// <summary>
		/// Slot N is enabled only while slot N-1 is valid, so making one slot invalid makes every
		/// later slot invalid too.
		/// </summary>
		public bool Gas2Enable {
			get {
				return Gas1Valid;
			}
		}
		public bool Gas2Valid {
			get { return Gas2Enable && Gas2 != null && Gas2.GasName != "--"; }
		}
		/// <summary>
		/// Same pattern as Gas1, with Gas3 as the next slot.
		/// </summary>
		public BottleGas Gas2 {
			get { return _Gas2; }
			set {
				if (_loading) return;
				if (SetProperty(ref _Gas2, value)) {
					OnPropertyChanged("UnitsOptions2");
					if (_Gas2.GasName == "--") {
                        Gas3 = GasOptions.FirstOrDefault();
                    } else {
                        Gas2Concentration = _Gas2.DefaultConcentration;
                        Gas2Units = _Gas2.DefaultUnits;
                    }
                    OnPropertyChanged("Gas2Label");
                    OnPropertyChanged("Gas2Valid");
					OnPropertyChanged("Gas2Maximum");
                    OnPropertyChanged("Gas3Enable");
                    OnPropertyChanged("AllowForCO2");
				}
			}
		}
		public double Gas2Maximum {
			get {
				if (Gas2Valid) {
					if (!string.IsNullOrEmpty(Gas2Units) && Gas2Units.StartsWith("%")) {
						return 100;
					}
					return Gas2.Maximum;
				}
				return 9999;
			}
		}
		public string Gas2Label {
			get { if (_Gas2 == null) { return ""; } return _Gas2.GasName; }
		}

		public bool Gas3Enable {
			get {
				return Gas2Valid;
			}
		}
		public bool Gas3Valid {
			get { return Gas3Enable && Gas3 != null && Gas3.GasName != "--"; }
		}
		/// <summary>
		/// Same pattern, with Gas4 as the next slot.
		/// </summary>
		public BottleGas Gas3 {
			get { return _Gas3; }
			set {
				if (_loading) return;
				if (SetProperty(ref _Gas3, value)) {
					OnPropertyChanged("UnitsOptions3");
					if (_Gas3.GasName == "--") {
                        Gas4 = GasOptions.FirstOrDefault();
                    } else {
                        Gas3Concentration = _Gas3.DefaultConcentration;
                        Gas3Units = _Gas3.DefaultUnits;
                    }
                    OnPropertyChanged("Gas3Valid");
                    OnPropertyChanged("Gas3Label");
					OnPropertyChanged("Gas3Maximum");
					OnPropertyChanged("Gas4Enable");
                    OnPropertyChanged("AllowForCO2");
				}
			}
		}

		public double Gas3Maximum {
			get {
				if (Gas3Valid) {
					if (!string.IsNullOrEmpty(Gas3Units) && Gas3Units.StartsWith("%")) {
						return 100;
					}
					return Gas3.Maximum;
				}
				return 9999;
			}
		}
		public string Gas3Label {
			get { if (_Gas3 == null) { return ""; } return _Gas3.GasName; }
		}

		public bool Gas4Enable {
			get {
				return Gas3Valid;
			}
		}
		public bool Gas4Valid {
			get { return Gas4Enable && Gas4 != null && Gas4.GasName != "--"; }
		}
		/// <summary>
		/// Last slot: "--" resets nothing further, and any other gas takes its default
		/// concentration and units.
		/// </summary>
		public BottleGas Gas4 {
			get { return _Gas4; }
			set {
				if (_loading) return;
				if (SetProperty(ref _Gas4, value)) {
					OnPropertyChanged("UnitsOptions4");
					if (_Gas4.GasName != "--") {
						Gas4Concentration = _Gas4.DefaultConcentration;
						Gas4Units = _Gas4.DefaultUnits;
					}
					OnPropertyChanged("Gas4Valid");
					OnPropertyChanged("Gas4Label");
					OnPropertyChanged("Gas4Maximum");
                    OnPropertyChanged("AllowForCO2");
                }
            }
        }

        public double Gas4Maximum {
			get {
				if (Gas4Valid) {
					if (!string.IsNullOrEmpty(Gas4Units) && Gas4Units.StartsWith("%")) {
						return 100;
					}
					return Gas4.Maximum;
				}
				return 9999;
			}
		}
		public string Gas4Label {
			get { if (_Gas4 == null) { return ""; } return _Gas4.GasName; }
		}

		public string LotNumber {
			get { return _LotNumber; }
			set {
				if (SetProperty(ref _LotNumber, value)) {
					Save.ChangeCanExecute();
				}
			}
		}

		/// <summary>
		/// Display text for the expiry, rewritten by the ExpiryDate setter and by ConfigureUI.
		/// </summary>
		public string ExpiryDateAsString {
			get => _ExpiryDateAsString; set => SetProperty(ref _ExpiryDateAsString, value);
		}
		public DateTime ExpiryDate {
			get {
				return _ExpiryDate;
			}
			set {
				if (SetProperty(ref _ExpiryDate, value)) {
					ExpiryDateAsString = _ExpiryDate.ToString("MM/yyyy");
					Save.ChangeCanExecute();
				}
			}
		}
		/// <summary>
		/// ExpiryOpened and ExpiryCancel bracket a picker session: the date at opening is kept and
		/// written back on cancel through the setter, so the text and Save state follow.
		/// </summary>
		public void ExpiryOpened() {
			_preEditExpiryDate = ExpiryDate;
		}
		/// <summary>
		/// Accepting keeps whatever date the picker has already set.
		/// </summary>
		public void ExpiryOK() {
		}

		public void ExpiryCancel() {
			ExpiryDate = _preEditExpiryDate;
		}
		public double Gas0Concentration {
			get { return _Gas0Concentration; }
			set {
				if (SetProperty(ref _Gas0Concentration, value)) {
					Save.ChangeCanExecute();
				}
			}
		}
		/// <summary>
		/// A change refreshes Gas0Maximum because the cap depends on whether the units start with
		/// "%".
		/// </summary>
		public string Gas0Units {
			get => _Gas0Units; 
			set {
				if (SetProperty(ref _Gas0Units, value)) {
					OnPropertyChanged("Gas0Maximum");
					Save.ChangeCanExecute();
				}
			}
		}
        /// <summary>
        /// Concentration setters only re-query Save, since CanSaveBottle rejects a zero
        /// concentration in any valid slot.
        /// </summary>
        public double Gas1Concentration {
            get { return _Gas1Concentration; }
            set {
                if(SetProperty(ref _Gas1Concentration,value)) {
                    Save.ChangeCanExecute();
                }
            }
        }
        public string Gas1Units {
            get { return _Gas1Units; }
            set {
                if(SetProperty(ref _Gas1Units,value)) {
                    OnPropertyChanged("Gas1Maximum");
                    Save.ChangeCanExecute();
                }
            }
        }
        public double Gas2Concentration {
            get { return _Gas2Concentration; }
            set {
                if(SetProperty(ref _Gas2Concentration,value)) {
                    Save.ChangeCanExecute();
                }
            }
        }
        public string Gas2Units {
            get { return _Gas2Units; }
            set {
                if(SetProperty(ref _Gas2Units,value)) {
                    OnPropertyChanged("Gas2Maximum");
                    Save.ChangeCanExecute();
                }
            }
        }
        public double Gas3Concentration {
            get { return _Gas3Concentration; }
            set {
                if(SetProperty(ref _Gas3Concentration,value)) {
                    Save.ChangeCanExecute();
                }
            }
        }
        public string Gas3Units {
            get { return _Gas3Units; }
            set {
                if(SetProperty(ref _Gas3Units,value)) {
                    OnPropertyChanged("Gas3Maximum");
                    Save.ChangeCanExecute();
                }
            }
        }
        public double Gas4Concentration {
            get { return _Gas4Concentration; }
            set {
                if(SetProperty(ref _Gas4Concentration,value)) {
                    Save.ChangeCanExecute();
                }
            }
        }
        public string Gas4Units {
            get { return _Gas4Units; }
            set {
                if(SetProperty(ref _Gas4Units,value)) {
                    OnPropertyChanged("Gas4Maximum");
                    Save.ChangeCanExecute();
                }
            }
        }
        /// <summary>
        /// Fallback units for a slot without a valid gas; the list is created once and the same
        /// instance is returned after that.
        /// </summary>
        public List<string> UnitsOptions {
            get {
                if(_UnitsOptions == null) {
                    _UnitsOptions = new List<string>();
                    _UnitsOptions.Add("%LEL");
                    _UnitsOptions.Add("%VOL");
                    _UnitsOptions.Add("ppm");
                    _UnitsOptions.Add("mg/m³");
                }
                return _UnitsOptions;
            }
        }
        /// <summary>
        /// For a valid slot, a fresh copy of the gas's AllowedUnits; each Gas setter raises this
        /// name so the picker re-reads it after a gas change.
        /// </summary>
        public List<string> UnitsOptions0 { get {
                if(Gas0Valid) {
                    List<string> o = new List<string>();
                    o.AddRange(Gas0.AllowedUnits);
                    return o;
                }
                return UnitsOptions;
            } }
        public List<string> UnitsOptions1 {
            get {
                if(Gas1Valid) {
                    List<string> o = new List<string>();
                    o.AddRange(Gas1.AllowedUnits);
                    return o;
                }
                return UnitsOptions;
            }
        }
        public List<string> UnitsOptions2 {
            get {
                if(Gas2Valid) {
                    List<string> o = new List<string>();
                    o.AddRange(Gas2.AllowedUnits);
                    return o;
                }
                return UnitsOptions;
            }
        }
        public List<string> UnitsOptions3 {
            get {
                if(Gas3Valid) {
                    List<string> o = new List<string>();
                    o.AddRange(Gas3.AllowedUnits);
                    return o;
                }
                return UnitsOptions;
            }
        }
        public List<string> UnitsOptions4 {
            get {
                if(Gas4Valid) {
                    List<string> o = new List<string>();
                    o.AddRange(Gas4.AllowedUnits);
                    return o;
                }
                return UnitsOptions;
            }
        }

        /// <summary>
        /// Getter with side effects: when slot 0 holds N2 it sets the balance gas to the N2 balance
        /// option and resets slots 4 down to 1 to their first option, then returns false; otherwise
        /// it returns true. Gas0's setter raises this name, so picking N2 triggers the reset once a
        /// binding reads it. While _loading is set, only the BalanceGas change takes effect.
        /// </summary>
        public bool EnableBalanceGas {
            get {
                if(Gas0 != null && Gas0.ASCIIGasName == "N2") {
                    BalanceGas = BalanceGasOptions.FirstOrDefault(f => f.ASCIIGasName == "N2");
                    Gas4 = GasOptions.FirstOrDefault();
                    Gas3 = GasOptions.FirstOrDefault();
                    Gas2 = GasOptions.FirstOrDefault();
                    Gas1 = GasOptions.FirstOrDefault();
                    return false;
                }
                return true;
            }
        }
		#endregion
    }
}
