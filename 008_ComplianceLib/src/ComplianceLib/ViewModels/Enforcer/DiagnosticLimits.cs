/*
 * Edits the Enforcer diagnostic limits held in an EnforcerSetup and tracks whether anything
 * changed. Open takes the setup from page_data and copies each limit into a bound property. Each
 * property setter writes user edits straight back into that same setup object and raises CanSave,
 * and Save then persists the setup as edited. Open must run before any setter or Save, because
 * _setup is only assigned there. Exit returns home, while Back goes to the Enforcer settings home
 * page.
 */
using System;

using Xamarin.Forms;

using Compliance;
using Compliance.Interfaces;
using Compliance.ViewModels;
using Compliance.Data;
using ComplianceLib.Views.Enforcer;

namespace ComplianceLib.ViewModels.Enforcer
{
    public class DiagnosticLimits : BaseViewWithBackModel
    {
        /// <summary>
        /// Becomes true once a setter writes an edit into _setup; nothing in this class sets it
        /// back to false.
        /// </summary>
        bool _CanSave;
        /// <summary>
        /// Persists the EnforcerSetup, which already holds every edit because the setters write
        /// through to it; being async void, callers cannot await its completion.
        /// </summary>
        public async void Save()
        {
            await _setup.Save();
        }

        public bool CanSave
        {
            get { return _CanSave; }
            set { SetProperty(ref _CanSave, value); }
        }

        /// <summary>
        /// Setup passed to Open; the properties below mutate this instance directly, so edits show
        /// in it before Save is called.
        /// </summary>
        EnforcerSetup _setup;

        public DiagnosticLimits()
        {
            Title = Language.ResX.AppResources.DiagnosticLimits;
            Exit = new Command(() =>
            {
                LoadHomeView(true);
            });
            Back = new Command(() =>
            {
                // Uses PageFactory to load SettingsHomePage rather than calling LoadHomeView, so
                // Back returns to the Enforcer settings menu.
                _pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.Enforcer.SettingsHomePage>());
            });
        }

        public override async void Open(IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);
            // Throws InvalidCastException if page_data is not an EnforcerSetup; a null page_data
            // passes the cast and then fails on the next line.
            _setup = (EnforcerSetup)page_data;
            // Values go through the setters; for the setters that compare against the setup, the
            // loaded value equals the setup value, so nothing is written back.
            MaximumZeroSpeedVoltage = _setup.MaximumZeroSpeedVoltage;
            // The Open properties show the setup's Zero values: MinimumOpenVacuum maps to
            // MinimumZeroVacuumKPA and MaximumOpenVacuum to MaximumZeroVacuumKPA.
            MinimumOpenVacuum = _setup.MinimumZeroVacuumKPA;
            MaximumOpenVacuum = _setup.MaximumZeroVacuumKPA;
            MinimumClosedVacuum = _setup.MinimumClosedVacuumKPA;
            MaximumClosedVacuum = _setup.MaximumClosedVacuumKPA;
            VacuumMeasureDelay = _setup.VacuumMeasureDelay;
            MaximumStalled100PumpSpeedVolt = _setup.MaximumStalled100PumpSpeedVolt;
            MaximumStalled50PumpSpeedVolt = _setup.MaximumStalled50PumpSpeedVolt;
            MaximumOpen100PumpSpeedVolt = _setup.MaximumOpen100PumpSpeedVolt;
            CurrentLimit = _setup.CurrentLimit;
            VacuumLimit = _setup.VacuumLimitKPA;
            HighPumpSpeed = _setup.HighPumpSpeed;
            LowPumpSpeed = _setup.LowPumpSpeed;
        }

        int _HighPumpSpeed;
        public int HighPumpSpeed
        {
            get { return _HighPumpSpeed; }
            set
            {
                // SetProperty returns true only when the value differs from the backing field, and
                // the inner check writes to the setup only if the value also differs from the
                // stored setup value. Example: Open loads 80 over the initial 0, so SetProperty
                // returns true, but 80 equals _setup.HighPumpSpeed and nothing is written. A later
                // edit to 90 writes 90 into the setup and sets CanSave.
                if (SetProperty(ref _HighPumpSpeed, value))
                {
                    if (_HighPumpSpeed != _setup.HighPumpSpeed)
                    {
                        _setup.HighPumpSpeed = _HighPumpSpeed;
                        CanSave = true;
                    }
                }
            }
        }

        int _LowPumpSpeed;
        public int LowPumpSpeed
        {
            get { return _LowPumpSpeed; }
            set
            {
                if (SetProperty(ref _LowPumpSpeed, value))
                {
                    if (_LowPumpSpeed != _setup.LowPumpSpeed)
                    {
                        _setup.LowPumpSpeed = _LowPumpSpeed;
                        CanSave = true;
                    }
                }
            }
        }

        int _CurrentLimit;
        public int CurrentLimit
        {
            get { return _CurrentLimit; }
            set
            {
                if (SetProperty(ref _CurrentLimit, value))
                {
                    if (_CurrentLimit != _setup.CurrentLimit)
                    {
                        _setup.CurrentLimit = _CurrentLimit;
                        CanSave = true;
                    }
                }
            }
        }
        double _VacuumLimit;
        public double VacuumLimit
        {
            get { return _VacuumLimit; }
            set
            {
                if (SetProperty(ref _VacuumLimit, value))
                {
                    // Exact double comparison, so any difference, such as 50.0 against 50.05,
                    // counts as an edit.
                    if (_VacuumLimit != _setup.VacuumLimitKPA)
                    {
                        _setup.VacuumLimitKPA = _VacuumLimit;
                        CanSave = true;
                    }
                }
            }
        }

        double _MinimumClosedVacuum;
        public double MinimumClosedVacuum
        {
            get { return _MinimumClosedVacuum; }
            set
            {
                if (SetProperty(ref _MinimumClosedVacuum, value))
                {
                    if (_MinimumClosedVacuum != _setup.MinimumClosedVacuumKPA)
                    {
                        _setup.MinimumClosedVacuumKPA = _MinimumClosedVacuum;
                        CanSave = true;
                    }
                }
            }
        }
        double _MaximumClosedVacuum;
        public double MaximumClosedVacuum
        {
            get { return _MaximumClosedVacuum; }
            set
            {
                if (SetProperty(ref _MaximumClosedVacuum, value))
                {
                    if (_MaximumClosedVacuum != _setup.MaximumClosedVacuumKPA)
                    {
                        _setup.MaximumClosedVacuumKPA = _MaximumClosedVacuum;
                        CanSave = true;
                    }
                }
            }
        }
        double _MinimumOpenVacuum;
        public double MinimumOpenVacuum
        {
            get { return _MinimumOpenVacuum; }
            set
            {
                if (SetProperty(ref _MinimumOpenVacuum, value))
                {
                    if (_MinimumOpenVacuum != _setup.MinimumZeroVacuumKPA)
                    {
                        // Logs the new value to one decimal, so 12.34 shows as "12.3", while the
                        // unrounded value is stored.
                        ComplianceDebug.Log.Debug("Setting MinimumZeroVacuumKPA " + value.ToString("F1"));
                        _setup.MinimumZeroVacuumKPA = _MinimumOpenVacuum;
                        CanSave = true;
                    }
                }
            }
        }

        double _MaximumOpenVacuum;
        public double MaximumOpenVacuum
        {
            get { return _MaximumOpenVacuum; }
            set
            {
                if (SetProperty(ref _MaximumOpenVacuum, value))
                {
                    if (_MaximumOpenVacuum != _setup.MaximumZeroVacuumKPA)
                    {
                        _setup.MaximumZeroVacuumKPA = _MaximumOpenVacuum;
                        CanSave = true;
                    }
                }
            }
        }

        int _MaximumOpen100PumpSpeedVolt;
        public int MaximumOpen100PumpSpeedVolt
        {
            get { return _MaximumOpen100PumpSpeedVolt; }
            set
            {
                // This setter and the three after it write into the setup and set CanSave whenever
                // the backing field changes, without comparing against the setup's stored value.
                if (SetProperty(ref _MaximumOpen100PumpSpeedVolt, value))
                {
                    _setup.MaximumOpen100PumpSpeedVolt = _MaximumOpen100PumpSpeedVolt;
                    CanSave = true;
                }
            }
        }

        int _MinimumStalled100PumpSpeedVolt;
        public int MaximumStalled100PumpSpeedVolt
        {
            get { return _MinimumStalled100PumpSpeedVolt; }
            set
            {
                if (SetProperty(ref _MinimumStalled100PumpSpeedVolt, value))
                {
                    _setup.MaximumStalled100PumpSpeedVolt = _MinimumStalled100PumpSpeedVolt;
                    CanSave = true;
                }
            }
        }

        int _MinimumStalled50PumpSpeedVolt;
        public int MaximumStalled50PumpSpeedVolt
        {
            get { return _MinimumStalled50PumpSpeedVolt; }
            set
            {
                if (SetProperty(ref _MinimumStalled50PumpSpeedVolt, value))
                {
                    _setup.MaximumStalled50PumpSpeedVolt = _MinimumStalled50PumpSpeedVolt;
                    CanSave = true;
                }
            }
        }

        int _MaximumZeroSpeedVoltage;
        public int MaximumZeroSpeedVoltage
        {
            get { return _MaximumZeroSpeedVoltage; }
            set
            {
                if (SetProperty(ref _MaximumZeroSpeedVoltage, value))
                {
                    _setup.MaximumZeroSpeedVoltage = _MaximumZeroSpeedVoltage;
                    CanSave = true;
                }
            }
        }

        int _VacuumMeasureDelay;
        public int VacuumMeasureDelay
        {
            get { return _VacuumMeasureDelay; }
            set
            {
                if (SetProperty(ref _VacuumMeasureDelay, value))
                {
                    _setup.VacuumMeasureDelay = _VacuumMeasureDelay;
                    CanSave = true;
                }
            }
        }
    }
}
