using ComplianceInterfaces;

namespace Compliance.Droid
{
    /// <summary>
    /// MainActivity makes one and registers it as the IPermissionChecker singleton, then sets
    /// IsPermissionsDone once its permission request has finished.
    /// </summary>
    public class PermissionChecker : IPermissionChecker
    {
        public bool IsPermissionsDone { get; set; }
    }
}
