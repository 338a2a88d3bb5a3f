/*
 * The faults the FaultMonitor has raised, kept for the fault popup until they are cleared.
 */
using System.Collections.ObjectModel;
using ComplianceInterfaces;

namespace USBComms
{
    /// <summary>
    /// Created on first use and then shared; FaultMonitor.Raise adds each newly raised fault here,
    /// so the log outlives the faults in FaultMonitor.ActiveFaults.
    /// </summary>
    public class EnforcerFaultLog : IEnforcerFaultProvider
    {
        private static EnforcerFaultLog _instance;
        public static EnforcerFaultLog Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new EnforcerFaultLog();
                }
                return _instance;
            }
        }

        private EnforcerFaultLog()
        {
            Faults = new ObservableCollection<IEnforcerFault>();
        }

        public ObservableCollection<IEnforcerFault> Faults { get; set; }

        public event HandleFaultLogChange FaultLogChange;

        /// <summary>
        /// Earlier entries are kept, so a fault that clears and is raised again shows up once more;
        /// FaultLogChange fires after each add.
        /// </summary>
        public void Add(IEnforcerFault fault)
        {
            Faults.Add(fault);
            FaultLogChange?.Invoke();
        }

        /// <summary>
        /// Empties only this log; faults still in FaultMonitor.ActiveFaults stay active and are not
        /// raised again while they last.
        /// </summary>
        public void ClearFaults()
        {
            Faults.Clear();
            FaultLogChange?.Invoke();
        }
    }
}
