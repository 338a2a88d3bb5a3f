/*
 * Lets the user choose a gas bottle for a bump test or for a span calibration step, then passes it
 * on to the bottle confirmation page. Open records where the page was reached from, sets the
 * title, clears any selection and loads the saved bottles, then refreshes every binding. The
 * selected bottle drives IsBottleSelected, which in turn enables Confirm. When a fresh-air
 * calibration has already been done on this gas test, leaving by Exit or Back first goes through
 * AbortCalHelper and navigates only in its second callback.
 */
using System;
using System.Collections.Generic;
using Compliance;
using Compliance.Data;
using Compliance.Interfaces;
using Compliance.ViewModels;
using CommonDevice;
using Language.ResX;
using USBComms;
using Xamarin.Forms;
using static ComplianceData.Password;
using static USBComms.LEDController;
using static USBComms.PingEnforcer;

namespace ComplianceLib.ViewModels.CalAndBump
{
    public class SelectGasBottle : BaseViewWithBackAndNFC
    {

		public Command Confirm { get; set; }

        public SelectGasBottle()
        {
            Exit = new Command(() =>
            {
                if (Globals.CurrentGasTest.DoneFreshAirCal)
                {
                    AbortCalHelper abortCalHelper = new AbortCalHelper();

                    abortCalHelper.AbortCalibration(() =>
                    {
                        // Do nothing
                    },
                    () =>
                    {
                        LoadHomeView();
                    });
                }
                else
                {
                    LoadHomeView();
                }
            });

            Back = new Command(() =>
            {
                // The page_data given to Open picks the Back target. BumpResult2 returns to the
                // bump result page with no abort step, ComplianceView returns to the compliance
                // view, and anything else falls through to the gas test page.
                if (_page_data != null)
                {
                    if (_page_data is BumpResult2)
                    { 
                        _pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.CalAndBump.BumpResult>(), Globals.CurrentDevice);
                        return;
                    }
                    else if (_page_data is ComplianceModels.ComplianceView)
                    {
                        if (Globals.CurrentGasTest.DoneFreshAirCal)
                        {
                            AbortCalHelper abortCalHelper = new AbortCalHelper();

                            abortCalHelper.AbortCalibration(() =>
                            {
                                // Do nothing
                            },
                            () =>
                            {
                                _pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.ComplianceViews.ComplianceView>(), Globals.CurrentDevice);
                            });
                        }
                        else
                        {
                            _pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.ComplianceViews.ComplianceView>(), Globals.CurrentDevice);
                        }
                        return;
                    }
                }

                if (Globals.CurrentGasTest.DoneFreshAirCal)
                {
                    AbortCalHelper abortCalHelper = new AbortCalHelper();

                    abortCalHelper.AbortCalibration(() =>
                    {
                        // Do nothing
                    },
                    () =>
                    {
                        // At the Factory access level, Back goes home instead of to the gas test
                        // page.
                        if (ComplianceData.Globals.AccessLevel != PasswordUses.Factory)
                        {
                            _pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.CalAndBump.GasTest>());
                        }
                        else
                        {
                            LoadHomeView();
                        }
                    });
                }
                else
                {
                    if (ComplianceData.Globals.AccessLevel != PasswordUses.Factory)
                    {
                        _pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.CalAndBump.GasTest>());
                    }
                    else
                    {
                        LoadHomeView();
                    }
                }
            });


            Confirm = new Command(() =>
            {
                // The bottle is stored on the shared gas test so later pages can read it.
                // SensorSelect, for one, uses it for its labels and to decide which sensors start
                // selected.
                Globals.CurrentGasTest.SelectedBottle = SelectedGasBottle;

                _pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.CalAndBump.GasBottleConfirm>());
            }, () =>
            {
                return IsBottleSelected;
            });
        }

        object _page_data = null;
        /// <summary>
        /// Because this is async void, Open returns before LoadAll completes. ExistingBottles keeps
        /// its previous value, null on the first visit, until the refresh that follows the load.
        /// </summary>
        public override async void Open(IPageContainer pageContainer, object page_data)
        {
            _page_data = page_data;
            base.Open(pageContainer, page_data);

            if (Globals.CurrentGasTest.IsBump)
            {
                Title = AppResources.BumpTest;
            }
            else if (Globals.CurrentGasTest.IsFactory)
            {
                Title = AppResources.FactoryCalibration;
            }
            else
            {
                Title = AppResources.Calibration;
            }

            // Clearing the selection also clears IsBottleSelected, so each visit starts with
            // Confirm disabled until a bottle is picked.
            SelectedGasBottle = null;
            _ExistingBottles = await Compliance.Data.GasBottle.LoadAll();
            // An empty property name raises a change for every binding, including the title, the
            // prompt and the bottle list.
            OnPropertyChanged(string.Empty);
        }

        public string SelectBottlePrompt
        {
            get
            {
                if (Globals.CurrentGasTest.IsBump)
                {
                    return AppResources.SelectGasBottle;
                }

                // BottleSelectStep is set by the calibration step page: Span1 when span 1 was
                // chosen, otherwise Span2.
                if (Globals.CurrentGasTest.BottleSelectStep == CalSteps.Span1)
                {
                    return AppResources.SelectGasBottleForSpan1;
                }
                else if (Globals.CurrentGasTest.BottleSelectStep == CalSteps.Span2)
                {
                    return AppResources.SelectGasBottleForSpan2;
                }
                else
                {
                    return AppResources.SelectGasBottle;
                }
            }
        }

        bool _IsBottleSelected = false;
        public bool IsBottleSelected
        {
            get { return _IsBottleSelected; }
            set
            {
                if (SetProperty(ref _IsBottleSelected, value))
                {
                    Confirm.ChangeCanExecute();
                }
            }
        }

        List<Compliance.Data.GasBottle> _ExistingBottles = null;
        public List<Compliance.Data.GasBottle> ExistingBottles
        {
            get
            {
                return _ExistingBottles;
            }
        }

        Compliance.Data.GasBottle _SelectedGasBottle = null;
        public Compliance.Data.GasBottle SelectedGasBottle
        {
            get { return _SelectedGasBottle; }
            set
            {
                if (SetProperty(ref _SelectedGasBottle, value))
                {
                    // A null bottle, as set in Open, disables Confirm, and any bottle enables it.
                    IsBottleSelected = SelectedGasBottle != null;
                }
            }
        }

    }
}
