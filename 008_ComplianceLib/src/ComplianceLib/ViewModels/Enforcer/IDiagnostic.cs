/*
 * Declares how a diagnostic run marks its current test failed or passed, or updates its status,
 * with an optional second status line.
 */
namespace ComplianceLib.ViewModels.Enforcer
{
    public interface IDiagnostic
    {
        void FailCurrentTest(string why, string status, bool stop, string status2 = "");
        void PassCurrentTest(string why, string status, string status2 = "");
        void SetCurrentTestStatus(string status, string status2 = "");
    }
}
