/*
 * Placeholder class with only an empty parameterless constructor.
 */
namespace ComplianceInterfaces
{
    public class Class1
    {
        public Class1()
        {
        }
    }
}
