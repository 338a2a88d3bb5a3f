/*
 * View model for assigning gas bottles to up to four enforcer ports. Open resets the state and
 * starts Init, which loads the stored port records and bottles, adds an Unassigned entry with ID
 * -1 and shows two ports by default. Init then asks the device over USB how many bottles it has,
 * and the reply sets the port count. Setting NumberOfPorts creates any missing port record and
 * pushes each port's stored bottle into its SelectedBottle property, whose setter refuses a bottle
 * another port already holds. Accepted choices are written back onto the port records, and Save
 * persists every record in _ports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Compliance;
using Compliance.Data;
using Compliance.Interfaces;
using Compliance.Popups;
using Compliance.ViewModels;
using ComplianceLib.Views.Enforcer;
using Language.ResX;
using USBComms.Comms;
using Xamarin.Forms;
namespace ComplianceLib.ViewModels.Enforcer
{
    public class PortSetting : BaseViewWithBackModel
    {
        public Command Save { get; set; }
        private bool _CanSave;
        /// <summary>
        /// Save's can-execute check reads CanSave, so the setter re-queries it only when the value
        /// actually changes. Save must already exist when this runs, and the constructor creates it
        /// before anything sets CanSave.
        /// </summary>
        public bool CanSave {
            get => _CanSave;
            set {
                if (SetProperty(ref _CanSave, value)) {
                    Save.ChangeCanExecute();
                }
            }
        }
        /// <summary>
        /// Holds the records loaded in Init plus any added by NumberOfPorts. Save and each
        /// SelectedBottle callback work on these same objects.
        /// </summary>
        private List<EnforcerPorts> _ports;
        /// <summary>
        /// Stays in load order with the Unassigned entry at the end, while Bottles gets a sorted
        /// list of the same bottle objects.
        /// </summary>
        private List<GasBottle> _bottles;
        public List<GasBottle> Bottles {
            get => _bottles;
            set => SetProperty(ref _bottles, value);
        }
        public PortSetting()
        {
            Title = AppResources.PortSetting;
            Exit = new Command(() => {
                LoadHomeView(true);
            });
            // Returns to the enforcer settings home view without saving.
            Back = new Command(() => {
                _pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.Enforcer.SettingsHomePage>());
            });
            // Saves the port records one after another, awaiting each, and shows the confirmation
            // only after the last one. The list includes records that NumberOfPorts created for
            // ports that had none stored.
            Save = new Command(async () => {
                foreach (EnforcerPorts p in _ports) {
                    await p.Save();
                }
                UserAlerts.AlertUserWait(AppResources.PortSettingsSaved);
            }, () => CanSave);
        }
        /// <summary>
        /// Resets the backing fields directly rather than through the setters, so no duplicate
        /// checks or port writes run against _ports left from an earlier visit. Zeroing
        /// _NumberOfPorts makes the later assignment in Init count as a change, so the setter fills
        /// the selections again. All bottle rows start hidden, and IsBusy stays raised until Init
        /// finishes.
        /// </summary>
        public override void Open(IPageContainer pageContainer, object page_data)
        {
            CanSave = true;
            _NumberOfPorts = 0;
            _SelectedBottle1 = null;
            _SelectedBottle2 = null;
            _SelectedBottle3 = null;
            _SelectedBottle4 = null;
            IsBusy = true;
            ShowBottle1 = false;
            ShowBottle2 = false;
            ShowBottle3 = false;
            ShowBottle4 = false;
            base.Open(pageContainer, page_data);
            // Init is async void and returns at its first await, so Open finishes before the data
            // is loaded.
            Init();
        }
        /// <summary>
        /// _ports and _bottles must both be loaded before NumberOfPorts is assigned, because its
        /// setter reads both lists.
        /// </summary>
        private async void Init()
        {
            _ports = await EnforcerPorts.Load();
            _bottles = await GasBottle.LoadAll();
            // The entry with ID -1 matches ports whose GasBottleID is -1, so a port without a
            // bottle still shows a selection.
            _bottles.Add(new GasBottle()
            {
                ID = -1,
                Name = AppResources.Unassigned
            });
            // Sorting by ID puts the -1 entry ahead of any bottle with a non-negative ID. ToList
            // builds a new list, but its items are the same objects as in _bottles, so selections
            // looked up in _bottles are items of Bottles.
            Bottles = _bottles.OrderBy(f => f.ID).ToList();
            var comms = USBComms.Communicator.Instance;
            var command = new GasPressures();
            // The handler unsubscribes itself when the first reply arrives, so each visit gets a
            // single update.
            command.MessageResponse += Gas_pressures_MessageResponse;
            comms.QueueMessage(command);
            // Shows two ports until the device reply arrives. If the reply gives the same count,
            // the setter sees no change and does nothing more.
            NumberOfPorts = 2;
            IsBusy = false;
        }
        /// <summary>
        /// Runs when the GasPressures reply arrives. The change is posted to the main thread
        /// because it drives bound views. The port count is one less than the reported bottle
        /// count: for example, NumberBottles 4 gives 3 ports, and 5 or more shows all four rows,
        /// since the setter handles at most four.
        /// </summary>
        private void Gas_pressures_MessageResponse(ComplianceInterfaces.ICommsMessage m)
        {
            m.MessageResponse -= Gas_pressures_MessageResponse;
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
                NumberOfPorts = (m as GasPressures).NumberBottles - 1;
            });
        }
        private int _NumberOfPorts;
        /// <summary>
        /// For each port number from 1 up to the count, this finds the port's record or adds one
        /// with GasBottleID -1 to _ports so Save stores it. It then selects the bottle whose ID
        /// matches the record and shows that row. Selections go through the SelectedBottle setters,
        /// so the duplicate rule applies: if ports 1 and 2 were both stored with bottle 7, port 1
        /// takes it, and port 2's selection is refused and stays empty. A stored ID with no
        /// matching bottle gives a null selection and an empty label.
        /// </summary>
        public int NumberOfPorts {
            get => _NumberOfPorts;
            set {
                if (SetProperty(ref _NumberOfPorts, value)) {
                    if (_NumberOfPorts > 0) {
                        var port = _ports.FirstOrDefault(f => f.Port == 1);
                        if (port == null) {
                            port = new EnforcerPorts()
                            {
                                Port = 1,
                                GasBottleID = -1
                            };
                            _ports.Add(port);
                        }
                        SelectedBottle1 = _bottles.FirstOrDefault(f => f.ID == port.GasBottleID);
                        ShowBottle1 = true;
                    }
                    if (_NumberOfPorts > 1) {
                        var port = _ports.FirstOrDefault(f => f.Port == 2);
                        if (port == null) {
                            port = new EnforcerPorts()
                            {
                                Port = 2,
                                GasBottleID = -1
                            };
                            _ports.Add(port);
                        }
                        SelectedBottle2 = _bottles.FirstOrDefault(f => f.ID == port.GasBottleID);
                        ShowBottle2 = true;
                    }
                    if (_NumberOfPorts > 2) {
                        var port = _ports.FirstOrDefault(f => f.Port == 3);
                        if (port == null) {
                            port = new EnforcerPorts()
                            {
                                Port = 3,
                                GasBottleID = -1
                            };
                            _ports.Add(port);
                        }
                        SelectedBottle3 = _bottles.FirstOrDefault(f => f.ID == port.GasBottleID);
                        ShowBottle3 = true;
                    }
                    if (_NumberOfPorts > 3) {
                        var port = _ports.FirstOrDefault(f => f.Port == 4);
                        if (port == null) {
                            port = new EnforcerPorts()
                            {
                                Port = 4,
                                GasBottleID = -1
                            };
                            _ports.Add(port);
                        }
                        SelectedBottle4 = _bottles.FirstOrDefault(f => f.ID == port.GasBottleID);
                        ShowBottle4 = true;
                    }
                }
            }
        }
        private GasBottle _SelectedBottle1;
        /// <summary>
        /// Refuses a bottle already selected on port 2, 3 or 4, but only when that bottle's ID is 0
        /// or more, so any number of ports can share the Unassigned entry (ID -1). On refusal the
        /// stored value is kept. After 100 ms, change notifications for the selection and its label
        /// make the bound picker read the old value back. Returning false from the timer callback
        /// makes it fire only once.
        /// </summary>
        public GasBottle SelectedBottle1 {
            get => _SelectedBottle1;
            set {
                if (value != null) {
                    if (SelectedBottle2 != null && SelectedBottle2.ID >= 0 && value.ID == SelectedBottle2.ID) {
                        Xamarin.Forms.Device.StartTimer(new TimeSpan(0, 0, 0, 0, 100), () => {
                            OnPropertyChanged(nameof(SelectedBottle1));
                            OnPropertyChanged(nameof(SelectedBottle1Label));
                            return false;
                        });
                        return;
                    }
                    if (SelectedBottle3 != null && SelectedBottle3.ID >= 0 && value.ID == SelectedBottle3.ID) {
                        Xamarin.Forms.Device.StartTimer(new TimeSpan(0, 0, 0, 0, 100), () => {
                            OnPropertyChanged(nameof(SelectedBottle1));
                            OnPropertyChanged(nameof(SelectedBottle1Label));
                            return false;
                        });
                        return;
                    }
                    if (SelectedBottle4 != null && SelectedBottle4.ID >= 0 && value.ID == SelectedBottle4.ID) {
                        Xamarin.Forms.Device.StartTimer(new TimeSpan(0, 0, 0, 0, 100), () => {
                            OnPropertyChanged(nameof(SelectedBottle1));
                            OnPropertyChanged(nameof(SelectedBottle1Label));
                            return false;
                        });
                        return;
                    }
                }
                // The callback copies the accepted choice onto the port 1 record, or -1 for a
                // cleared selection. If _ports has no port 1 record, nothing is written.
                SetProperty(ref _SelectedBottle1, value, nameof(SelectedBottle1), async () => {
                    var port = _ports.FirstOrDefault(f => f.Port == 1);
                    if (port != null) {
                        if (_SelectedBottle1 == null) {
                            port.GasBottleID = -1;
                        } else {
                            port.GasBottleID = _SelectedBottle1.ID;
                        }
                    }
                });

                // The label is computed from SelectedBottle1 and has no setter of its own, so its
                // change is raised here.
                OnPropertyChanged(nameof(SelectedBottle1Label));
            }
        }
        private bool _ShowBottle1;
        public bool ShowBottle1 {
            get => _ShowBottle1;
            set => SetProperty(ref _ShowBottle1, value);
        }
        /// <summary>
        /// Empty when nothing is selected; otherwise the bottle's name, which for the -1 entry is
        /// the localized Unassigned text.
        /// </summary>
        public string SelectedBottle1Label {
            get {
                if (SelectedBottle1 == null) {
                    return "";
                }
                return SelectedBottle1.Name;
            }
        }
        private GasBottle _SelectedBottle2;
        /// <summary>
        /// Same rule as SelectedBottle1: a non-negative ID already held by port 1, 3 or 4 is
        /// refused and the picker is reverted after 100 ms.
        /// </summary>
        public GasBottle SelectedBottle2 {
            get => _SelectedBottle2;
            set {
                if (value != null) {
                    if (SelectedBottle1 != null && SelectedBottle1.ID >= 0 && value.ID == SelectedBottle1.ID) {
                        Xamarin.Forms.Device.StartTimer(new TimeSpan(0, 0, 0, 0, 100), () => {
                            OnPropertyChanged(nameof(SelectedBottle2));
                            OnPropertyChanged(nameof(SelectedBottle2Label));
                            return false;
                        });
                        return;
                    }
                    if (SelectedBottle3 != null && SelectedBottle3.ID >= 0 && value.ID == SelectedBottle3.ID) {
                        Xamarin.Forms.Device.StartTimer(new TimeSpan(0, 0, 0, 0, 100), () => {
                            OnPropertyChanged(nameof(SelectedBottle2));
                            OnPropertyChanged(nameof(SelectedBottle2Label));
                            return false;
                        });
                        return;
                    }
                    if (SelectedBottle4 != null && SelectedBottle4.ID >= 0 && value.ID == SelectedBottle4.ID) {
                        Xamarin.Forms.Device.StartTimer(new TimeSpan(0, 0, 0, 0, 100), () => {
                            OnPropertyChanged(nameof(SelectedBottle2));
                            OnPropertyChanged(nameof(SelectedBottle2Label));
                            return false;
                        });
                        return;
                    }
                }
                // Writes the accepted choice onto the port 2 record, or -1 when it is cleared.
                SetProperty(ref _SelectedBottle2, value, nameof(SelectedBottle2), async () => {
                    var port = _ports.FirstOrDefault(f => f.Port == 2);
                    if (port != null) {
                        if (_SelectedBottle2 == null) {
                            port.GasBottleID = -1;
                        } else {
                            port.GasBottleID = _SelectedBottle2.ID;
                        }
                    }
                });
                OnPropertyChanged(nameof(SelectedBottle2Label));
            }
        }
        private bool _ShowBottle2;
        public bool ShowBottle2 {
            get => _ShowBottle2;
            set => SetProperty(ref _ShowBottle2, value);
        }
        public string SelectedBottle2Label {
            get {
                if (SelectedBottle2 == null) {
                    return "";
                }
                return SelectedBottle2.Name;
            }
        }
        private GasBottle _SelectedBottle3;
        /// <summary>
        /// Refused when port 1, 2 or 4 already holds the same non-negative ID. The order of the
        /// checks does not change the outcome, since any match refuses the value.
        /// </summary>
        public GasBottle SelectedBottle3 {
            get => _SelectedBottle3;
            set {
                if (value != null) {
                    if (SelectedBottle2 != null && SelectedBottle2.ID >= 0 && value.ID == SelectedBottle2.ID) {
                        Xamarin.Forms.Device.StartTimer(new TimeSpan(0, 0, 0, 0, 100), () => {
                            OnPropertyChanged(nameof(SelectedBottle3));
                            OnPropertyChanged(nameof(SelectedBottle3Label));
                            return false;
                        });
                        return;
                    }
                    if (SelectedBottle1 != null && SelectedBottle1.ID >= 0 && value.ID == SelectedBottle1.ID) {
                        Xamarin.Forms.Device.StartTimer(new TimeSpan(0, 0, 0, 0, 100), () => {
                            OnPropertyChanged(nameof(SelectedBottle3));
                            OnPropertyChanged(nameof(SelectedBottle3Label));
                            return false;
                        });
                        return;
                    }
                    if (SelectedBottle4 != null && SelectedBottle4.ID >= 0 && value.ID == SelectedBottle4.ID) {
                        Xamarin.Forms.Device.StartTimer(new TimeSpan(0, 0, 0, 0, 100), () => {
                            OnPropertyChanged(nameof(SelectedBottle3));
                            OnPropertyChanged(nameof(SelectedBottle3Label));
                            return false;
                        });
                        return;
                    }
                }
                // Writes the accepted choice onto the port 3 record, or -1 when it is cleared.
                SetProperty(ref _SelectedBottle3, value, nameof(SelectedBottle3), async () => {
                    var port = _ports.FirstOrDefault(f => f.Port == 3);
                    if (port != null) {
                        if (_SelectedBottle3 == null) {
                            port.GasBottleID = -1;
                        } else {
                            port.GasBottleID = _SelectedBottle3.ID;
                        }
                    }
                });

                OnPropertyChanged(nameof(SelectedBottle3Label));
            }
        }
        private bool _ShowBottle3;
        public bool ShowBottle3 {
            get => _ShowBottle3;
            set => SetProperty(ref _ShowBottle3, value);
        }
        public string SelectedBottle3Label {
            get {
                if (SelectedBottle3 == null) {
                    return "";
                }
                return SelectedBottle3.Name;
            }
        }
        private GasBottle _SelectedBottle4;
        /// <summary>
        /// Refused when port 1, 2 or 3 already holds the same non-negative ID.
        /// </summary>
        public GasBottle SelectedBottle4 {
            get => _SelectedBottle4;
            set {
                if (value != null) {
                    if (SelectedBottle2 != null && SelectedBottle2.ID >= 0 && value.ID == SelectedBottle2.ID) {
                        Xamarin.Forms.Device.StartTimer(new TimeSpan(0, 0, 0, 0, 100), () => {
                            OnPropertyChanged(nameof(SelectedBottle4));
                            OnPropertyChanged(nameof(SelectedBottle4Label));
                            return false;
                        });
                        return;
                    }
                    if (SelectedBottle3 != null && SelectedBottle3.ID >= 0 && value.ID == SelectedBottle3.ID) {
                        Xamarin.Forms.Device.StartTimer(new TimeSpan(0, 0, 0, 0, 100), () => {
                            OnPropertyChanged(nameof(SelectedBottle4));
                            OnPropertyChanged(nameof(SelectedBottle4Label));
                            return false;
                        });
                        return;
                    }
                    if (SelectedBottle1 != null && SelectedBottle1.ID >= 0 && value.ID == SelectedBottle1.ID) {
                        Xamarin.Forms.Device.StartTimer(new TimeSpan(0, 0, 0, 0, 100), () => {
                            OnPropertyChanged(nameof(SelectedBottle4));
                            OnPropertyChanged(nameof(SelectedBottle4Label));
                            return false;
                        });
                        return;
                    }
                }
                // Writes the accepted choice onto the port 4 record, or -1 when it is cleared.
                SetProperty(ref _SelectedBottle4, value, nameof(SelectedBottle4), async () => {
                    var port = _ports.FirstOrDefault(f => f.Port == 4);
                    if (port != null) {
                        if (_SelectedBottle4 == null) {
                            port.GasBottleID = -1;
                        } else {
                            port.GasBottleID = _SelectedBottle4.ID;
                        }
                    }
                });

                OnPropertyChanged(nameof(SelectedBottle4Label));
            }
        }
        private bool _ShowBottle4;
        public bool ShowBottle4 {
            get => _ShowBottle4;
            set => SetProperty(ref _ShowBottle4, value);
        }
        public string SelectedBottle4Label {
            get {
                if (SelectedBottle4 == null) {
                    return "";
                }
                return SelectedBottle4.Name;
            }
        }
        /// <summary>
        /// Each caption fills its port number into the localized Portn format string.
        /// </summary>
        public string Port1Label => string.Format(AppResources.Portn, 1);
        public string Port2Label => string.Format(AppResources.Portn, 2);
        public string Port3Label => string.Format(AppResources.Portn, 3);
        public string Port4Label => string.Format(AppResources.Portn, 4);
    }
}
