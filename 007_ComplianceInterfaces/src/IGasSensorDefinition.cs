/*
 * A sensor definition that also lists the gases it can be set to.
 */
using System.Collections.Generic;

namespace ComplianceInterfaces
{
    public interface IGasSensorDefinition : ISensorDefinition
    {
        List<IGasDefinition> GasOptions { get; }
    }
}
