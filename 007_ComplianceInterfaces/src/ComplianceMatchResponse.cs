/*
 * Compliance comparison result: an integer response code and whether it can be resolved.
 */
namespace ComplianceInterfaces
{
    public class ComplianceMatchResponse
    {
        public int Response { get; set; }
        public bool CanResolve { get; set; }

        public static class CompatibilityResult
        {
            public const int INCOMPATIBLE = -1;
            public const int SAME = 0;
        }
    }

    /// <summary>
    /// Response of a settings comparison: below Exact_Match the sensors differ, above it only
    /// settings that can be copied across.
    /// </summary>
    public static class ComplianceMatch
    {
        public const int Exact_Match = 0;
    }
}
