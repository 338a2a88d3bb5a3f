/*
 * Describes one gas detector model or saved settings file behind a single contract: identity and
 * model data, setup groups, sensor slots and message lists, change tracking with a SettingChanged
 * event, settings load and save, compliance matching against a reference device, and optional
 * upgrade, log and health providers. Capability flags such as hasHealth and HasBLE let callers
 * check before using those parts.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ComplianceInterfaces
{
    /// <summary>
    /// Raised with the device whose settings changed.
    /// </summary>
    public delegate void HandleSettingChanged(IDevice device);

    /// <summary>
    /// This enum holds only None, so GetCommsMessage has no other device-specific message type to
    /// request.
    /// </summary>
    public enum DeviceSpecificMessageList
    {
        None
    }

    // A Device - defines the Settings required. May be Cloned and Saved and Loaded.
    public interface IDevice
    {
        int AlarmFilter { get; }
        int CanDisableAlarmFilter(ISensorDefinition sensor);
        ushort DefaultAlarm(ISensorDefinition sensor, int alarm);

        string ModelName(int model);
        int DeviceType { get; }
        int BaseDeviceType { get; }
        int DeviceModel { get; set; }
        string Name { get; }        // i.e. Beacon, m60 iQ
        string NameForUpgrade { get; }  // required for file naming of firmware: no spaces (i.e. Beacon, m60IQ)
        string LongName { get; }    // unique name(i.e. BC - 4700, m60 iQ)
        string SettingName { get; } // Used in the Filename to recognise the device on restore
        string SerialNumber { get; set; }
        bool canWriteModelNumber { get; }
        bool HasBLE { get; }
        bool IsFixedSensor { get; }
        bool HasExtendedAlarms { get; }
        bool HasModels { get; }
        int NumberOfModels { get; }
        bool supportedOnEnforcer { get; }

        List<IDeviceSetupGroup> Setup { get; set; }
        List<ICommsMessage> Messages { get; set; }
        List<ISensorSlot> SensorSlots { get; set; }
        List<ISettingChanged> Changes { get; set; }

        void ConnectActions();
        bool AddChange(ISettingChanged change);
        bool RemoveChange(ISettingChanged change);
        void ClearChanges();
        event HandleSettingChanged SettingChanged;
        ICommsMessage GetCommsMessage(DeviceSpecificMessageList message_type);
        List<ICommsMessage> DeviceSetupMessages { get; }
        List<ICommsMessage> EventLogMessages { get; }
        List<ICommsMessage> PostScanMessages { get; }
        List<ICommsMessage> MaintenanceMessages { get; }
        /// <summary>
        /// Unlike the other message lists, this holds Type objects rather than ICommsMessage
        /// instances.
        /// </summary>
        List<Type> ComplianceCheckMessages { get; }

        void ProcessEvents();

        /// <summary>
        /// Loading takes an IFileIndex entry while SaveSettings takes a plain path string; both
        /// complete asynchronously with a bool.
        /// </summary>
        Task<bool> LoadSettings(IFileIndex path);
        Task<bool> LoadComplianceSettings();
        Task<bool> SaveSettings(string path);
        Task<string> LoadDescription(string path);
        string Description { get; set; }
        string FileName { get; set; }
        bool isRealDevice { get; set; }
        void CreateDefaultSettings();

        /// <summary>
        /// Compares this device's compliance settings with a reference device;
        /// CopyComplianceSettings takes the same reference to copy them across.
        /// </summary>
        ComplianceMatchResponse MatchComplianceSettings(IDevice reference_device);
        void CopyComplianceSettings(IDevice reference_device);

        // File Actions
        IDeviceUpgrader Upgrader { get; }
        IDeviceLogExtractor LogExtractor { get; }
        IHealthProvider HealthProvider { get; }

        bool hasHealth { get; }
        bool hasMaintenance { get; }
        bool hasPump { get; }
        bool hasBattery { get; }
        bool hasFilterTest { get; }
        bool hasPCB { get; }
        IFileIndex FileIndex { get; set; }

        // Serial
        string SerialPrefix { get; }

        /// <summary>
        /// Receives the page container and a StackLayout to add maintenance views to, and returns a
        /// bool.
        /// </summary>
        bool CreateDeviceSpecificMaintenancViews(Compliance.Interfaces.IPageContainer container, Xamarin.Forms.StackLayout stack);

        double VersionNumber { get; set; }
    }
}
