/*
 * Per-channel alarm queries; GetAlarm returns alarm text and hands its units back through the out
 * parameter.
 */
namespace ComplianceInterfaces
{
    public interface IAlarmConfig
    {
        bool HasChannelAlarm(int channel);
        bool IsAlarmSet(int channel, int alarm);
        string GetAlarm(int channel, int alarm, out string units);
        string GetAlarmResetMode(int channel);
        string GetAlarmType(int channel, int alarm);
        string GetAlarmAckMode(int channel);
    }
}
