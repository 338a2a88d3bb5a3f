/*
 * Declares an empty class with only a parameterless constructor.
 */
namespace CommonComms
{
    public class Class1
    {
        public Class1()
        {
        }
    }
}
