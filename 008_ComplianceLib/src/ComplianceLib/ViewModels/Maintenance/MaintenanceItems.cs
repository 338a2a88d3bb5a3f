/*
 * View models for the editable maintenance values of a scanned device: the service due date and
 * the serial numbers of the PCB, battery, pump and each numbered sensor. Each item copies its
 * value from a comms message object (Snapshot1's ServiceInformation, PumpConfig or SensorConfig)
 * in Refresh, and writes it back in EntryComplete, then calls HasSettingChanged with the item's
 * Device. With no message object attached, Refresh leaves values alone and EntryComplete returns
 * false. Health values turn the device health provider's reading into 10 minus the reading, capped
 * at 10. Sensor serial changes go through a yes/no popup before they are stored.
 */
using Compliance.ViewModels;
using Language.ResX;
using System;
using CommonComms;
using Compliance;
using ComplianceData;
using UIBits.Controls;
using ComplianceLib.Views.Maintenance;
using ComplianceInterfaces;
using Xamarin.Forms;
using ComplianceDebug;
using CommonDevice;

namespace ComplianceLib.ViewModels.Maintenance
{
    #region ServiceDue

    /// <summary>
    /// Not a BaseMaintenanceItem: it has its own Refresh, EntryComplete and edit-session methods
    /// for a date.
    /// </summary>
    public class ServiceDue : BaseViewModel
    {
        private string _DueDateAsString;
        private bool _Visible;
        private DateTime _DueDate;
        private DateTime _preEditExpiryDate;

        public ServiceDue() : base()
        {
            DueDateAsString = "";
            // This value differs from default(DateTime), so the DueDate setter reports a change
            // and replaces the empty string just set with the formatted date.
            DueDate = new DateTime(2010, 1, 1);

        }

        public CommonComms.Snapshot1 Snapshot1 { get; set; }

        #region Properties

        public string DueDateAsString
        {
            get { return _DueDateAsString; }
            set { SetProperty(ref _DueDateAsString, value); }
        }

        public bool Visible
        {
            get { return _Visible; }
            set { SetProperty(ref _Visible, value); }
        }

        public DateTime DueDate
        {
            get { return _DueDate; }
            set 
            {
                // The text is rebuilt only when the date changes, so DueDateAsString is always the
                // "dd MMM yyyy" form of DueDate.
                if (SetProperty(ref _DueDate, value))
                {
                    DueDateAsString = _DueDate.ToString("dd MMM yyyy");
                }
            }
        }
        #endregion

        public void Refresh()
        {
            if (Snapshot1 != null)
            {
                DueDate = Snapshot1.ServiceInformation.ServiceDue;
            }
        }

        public bool EntryComplete()
        {
            if (Snapshot1 != null)
            {
                Log.Debug("EntryComplete: ServiceDue " + DueDate.ToString());
                // The date is written back, then ServiceInformation is told that a setting may
                // have changed for this Device.
                Snapshot1.ServiceInformation.ServiceDue = DueDate;
                Snapshot1.ServiceInformation.HasSettingChanged(Device);
                return true;
            }
            else
                return false;
        }

        public virtual IDevice Device { get; set; }

        public void ExpiryOpened()
        {
            // Call before editing starts. ExpiryCancel restores whatever is saved here, which is
            // default(DateTime) if this was never called.
            _preEditExpiryDate = DueDate;
        }

        public void ExpiryOK()
        {
            // EntryComplete's result is dropped, so with no Snapshot1 attached, OK does nothing.
            EntryComplete();

        }

        public void ExpiryCancel()
        {
            DueDate = _preEditExpiryDate;
        }
    }

    #endregion ServiceDue

    #region PCBMaintenance

    public class PCBMaintenance : BaseMaintenanceItem
    {
        private string _SerialNumber;

        public PCBMaintenance() : base()
        {
            SerialLength = 9;
        }

        public CommonComms.Snapshot1 Snapshot1 { get; set; }

        public override string SerialNumber
        {
            get { return _SerialNumber; }
            set { SetProperty(ref _SerialNumber, value); }
        }

        public override void Refresh()
        {
            if (Snapshot1 != null)
                _SerialNumber = Snapshot1.ServiceInformation.PCBSerialNumber;
            base.Refresh();
        }


        public override int Health
        {
            get
            {
                if (Device != null)
                {
                    // The reading is capped at 10 and then inverted: 3 gives 7, and 15 gives 0.
                    // Readings below zero are not capped, so -2 gives 12.
                    int health = Device.HealthProvider.GetPCBHealth();
                    if (health > 10)
                        health = 10;
                    return 10 - health;
                }
                else
                    return 0;
            }
        }

        public override bool EntryComplete()
        {
            if (Snapshot1 != null)
            {
                Log.Debug("EntryComplete: PCBSerialNumber " + _SerialNumber);
                // The serial is stored and flagged as changed before it is validated, so the
                // return value of CheckSerialNumber does not stop the write.
                Snapshot1.ServiceInformation.PCBSerialNumber = _SerialNumber;
                Snapshot1.ServiceInformation.HasSettingChanged(Device);
                return CheckSerialNumber();
            }
            else
                return false;
        }
    }

    #endregion PCBMaintenance

    #region BatteryMaintenance

    public class BatteryMaintenance : BaseMaintenanceItem
    {
        private string _SerialNumber;

        public BatteryMaintenance() : base()
        {
            SerialLength = 9;
        }

        public CommonComms.Snapshot1 Snapshot1 { get; set; }

        public override string SerialNumber
        {
            get { return _SerialNumber; }
            set { SetProperty(ref _SerialNumber, value); }
        }

        public override void Refresh()
        {
            if (Snapshot1 != null)
                _SerialNumber = Snapshot1.ServiceInformation.BatterySerialNumber;
            base.Refresh();
        }


        public override int Health
        {
            get
            {
                if (Device != null)
                {
                    // Same capping and inversion as the PCB item, using the battery reading.
                    int health = Device.HealthProvider.GetBatteryHealth();
                    if (health > 10)
                        health = 10;
                    return 10 - health;
                }
                else
                    return 0;
            }
        }

        public override bool EntryComplete()
        {
            if (Snapshot1 != null)
            {
                Log.Debug("EntryComplete: BatterySerialNumber " + _SerialNumber);
                // As with the PCB item, the write and the change flag happen before
                // CheckSerialNumber decides the result.
                Snapshot1.ServiceInformation.BatterySerialNumber = _SerialNumber;
                Snapshot1.ServiceInformation.HasSettingChanged(Device);
                return CheckSerialNumber();
            }
            else
                return false;
        }
    }

    #endregion BatteryMaintenance

    #region PumpMaintenance
    public class PumpMaintenance : BaseMaintenanceItem
    {
        private string _SerialNumber;

        public PumpMaintenance() : base()
        {
            SerialLength = 9;
        }

        public PumpConfig pumpConfig { get; set; }

        public override string SerialNumber
        {
            get { return _SerialNumber; }
            set { SetProperty(ref _SerialNumber, value); }
        }

        public override void Refresh()
        {
            if (pumpConfig != null)
                _SerialNumber = pumpConfig.SerialNumber;
            base.Refresh();
        }


        public override int Health
        {
            get
            {
                if (Device != null)
                {
                    // A device without a pump reports 0, the same as having no device at all.
                    if (Device.hasPump == true)
                    {
                        int health = Device.HealthProvider.GetPumpHealth();
                        if (health > 10)
                            health = 10;
                        return 10 - health;
                    }
                    else
                        return 0;
                }
                else
                    return 0;
            }
        }

        public override bool EntryComplete()
        {
            if (pumpConfig != null)
            {
                Log.Debug("EntryComplete: PumpSerialNumber " + _SerialNumber);
                // Written to the PumpConfig message rather than to Snapshot1, then flagged as
                // changed for Device.
                pumpConfig.SerialNumber = _SerialNumber;
                pumpConfig.HasSettingChanged(Device);
                return CheckSerialNumber();
            }
            else
                return false;
        }
    }
    #endregion PumpMaintenance

    #region SensorMaintenance
    public class SensorMaintenance : BaseMaintenanceItem
    {
        private string _SerialNumber;

        /// <summary>
        /// number is 1-based and is shown in the label. The item starts hidden with editing
        /// enabled, and takes a 10-character serial where the other items take 9.
        /// </summary>
        public SensorMaintenance(int number) : base()
        {
            SerialLength = 10;
            Visible = false;
            Label = string.Format(AppResources.SensorNSerialnumber, number.ToString());
            SensorNumber = number;
            EnableEdit = true;
        }

        public int SensorNumber { get; set; }

        public SensorConfig SensorConfig { get; set; }

        public override string SerialNumber
        {
            get { return _SerialNumber; }
            set { SetProperty(ref _SerialNumber, value); }
        }

        public override void Refresh()
        {
            if (SensorConfig != null)
                _SerialNumber = SensorConfig.SerialNumber;
            base.Refresh();
        }

        public override bool EntryComplete()
        {
            if (SensorConfig != null)
            {
                Log.Debug("EntryComplete: Sensor " + SensorNumber.ToString() + " SerialNumber " + _SerialNumber);
                var old_value = SensorConfig.SerialNumber;
                // When the serial is unchanged, nothing is written and no change is flagged.
                // Otherwise one popup callback restores the old value and notifies the binding,
                // and the other stores the new value in SensorConfig and flags it as changed.
                if(old_value != _SerialNumber)
                {
                    AlertPopup.ShowAlertYesNo(AppResources.SerialNumber, string.Format(AppResources.ChangeSerialNumber, old_value, _SerialNumber), ALERT_TYPE.NORMAL, 
                        () => {
                            _SerialNumber = old_value;
                            OnPropertyChanged("SerialNumber");
                        }, 
                        () => {
                            SensorConfig.SerialNumber = _SerialNumber;
                            SensorConfig.HasSettingChanged(Device);
                        });
                }
                 // This returns at once, without waiting for the popup, so the result reflects
                 // only CheckSerialNumber and not the user's choice.
                 return CheckSerialNumber();
            }
            else
                return false;
        }

        public override int Health
        {
            get
            {
                if (Device != null)
                {
                    // SensorNumber counts from 1 and the provider counts from 0, so sensor 1 reads
                    // index 0.
                    int health = Device.HealthProvider.GetSensorHealth(this.SensorNumber - 1);
                    if (health > 10)
                        health = 10;
                    return 10 - health;
                }
                else
                    return 0;
            }
        }

    }

    #endregion SensorMaintenance
}
