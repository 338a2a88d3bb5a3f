/*
 * Declares an empty class in the Upgrades namespace that holds no members.
 */
namespace Upgrades
{
    public class UpgradePlaceholder
    {
    }
}
