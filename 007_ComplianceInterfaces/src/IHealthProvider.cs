/*
 * Integer health scores for a device, total and per area; total and calibration have certificate
 * variants, and flags say which optional scores apply.
 */
namespace ComplianceInterfaces
{
    public interface IHealthProvider
    {
        int GetTotalHealth(bool for_certificate=false);
        int GetBatteryHealth();
        int GetSensorHealth(int sensor_number);
        int GetMonitorAgeHealth();
        int GetBumpHealth();
        int GetCalibrationHealth(bool for_certificate);
        int GetPCBHealth();
        int GetPumpHealth();
        bool hasPumpHealth { get; }
        bool hasPCBHealth { get; }
        bool hasMonitorAgehealth { get; }

        IDevice Device { get; set; }
    }
}
