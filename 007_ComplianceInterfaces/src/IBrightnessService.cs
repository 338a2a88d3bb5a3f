/*
 * Platform hook for screen brightness, with a reset and an on-battery flag.
 */
namespace ComplianceInterfaces
{
    public interface IBrightnessService
    {
        void SetBrightness(float brightness);
        void ResetBrightness();
        void SetOnBattery(bool onbattery);
    }
}
