/*
 * Holds faults in an observable collection, can clear them, and raises FaultLogChange.
 */
using System.Collections.ObjectModel;

namespace ComplianceInterfaces
{
    public interface IEnforcerFaultProvider
    {
        void ClearFaults();

        ObservableCollection<IEnforcerFault> Faults { get; set; }
        event HandleFaultLogChange FaultLogChange;
    }
}
