/*
 * Declares an empty public class with no members or behavior.
 */
namespace UIBits
{
    public class PlaceholderBit
    {
    }
}
