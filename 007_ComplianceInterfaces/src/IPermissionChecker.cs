/*
 * Records whether the app's permission requests have been completed.
 */
namespace ComplianceInterfaces
{
    public interface IPermissionChecker
    {
        bool IsPermissionsDone { get; set; }
    }
}
