/*
 * Defines an empty public class with only a parameterless constructor.
 */
namespace NFCComms
{
    public class CommsStub
    {
        public CommsStub()
        {
        }
    }
}
