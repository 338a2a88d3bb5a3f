/*
 * One tracked setting change, identified by SettingUID, with old and new values as string lists.
 */
using System.Collections.Generic;

namespace ComplianceInterfaces
{
    public interface ISettingChanged
    {
        List<string> NewValue { get; }
        List<string> OldValue { get; }
        string SettingUID { get;  }
        bool HasSettingChanged(IDevice device);
        void ClearChanges();
    }
}
