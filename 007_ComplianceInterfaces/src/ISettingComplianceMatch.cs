/*
 * Compares a setting with a reference setting and copies it across.
 */
namespace ComplianceInterfaces
{
    public interface ISettingComplianceMatch
    {
        ComplianceMatchResponse DoesMatch(ISettingComplianceMatch reference_setting);
        void CopySetting(ISettingComplianceMatch reference_setting);
    }
}
