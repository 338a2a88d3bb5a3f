/*
 * Supplies an integer width ratio for a column looked up by name.
 */
namespace ComplianceInterfaces
{
    public interface IColumnWidthProvider
    {
        int GetRatio(string columnname);
    }
}
