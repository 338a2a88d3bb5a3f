/*
 * Compliance comparison result: an integer response code and whether it can be resolved.
 */
namespace ComplianceInterfaces
{
    public class ComplianceMatchResponse
    {
        public int Response { get; set; }
        public bool CanResolve { get; set; }
    }
}
