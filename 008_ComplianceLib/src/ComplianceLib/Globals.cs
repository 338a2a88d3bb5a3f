using Compliance.Classes;

#nullable enable

namespace ComplianceLib
{
    public class Globals
    {
        public Globals()
        {
        }
    }
}
