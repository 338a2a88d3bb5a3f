/*
 * A selectable gas with formula, molecular weight, response factor and a fixed-CF flag.
 */
namespace ComplianceInterfaces
{
    public interface IGasDefinition
    {
        int ID { get; set; }
        string Label { get; set; }
        string Formula { get; set; }
        double MolecularWeight { get; set; }
        double ResponseFactor { get; set; }
        bool isFixedCF { get; set; }
    }
}
