/*
 * Watches the dock for faults: the fault bits of its system state, messages it does not answer and
 * a lost link. A fault stays in ActiveFaults while it lasts and goes into the EnforcerFaultLog;
 * Fault is raised with true when one starts and with false when it ends. PingEnforcer starts and
 * stops the monitor with the link.
 */
using System.Collections.Generic;
using System.Linq;
using ComplianceInterfaces;
using USBComms.Comms;

namespace USBComms
{
    public delegate void HandleFault(bool fault, ActiveFault af);

    public class FaultMonitor
    {
        private static FaultMonitor _instance;
        public static FaultMonitor Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new FaultMonitor();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Bits of SystemState.Faults. Their meanings are not in the code, so these are chosen; any
        /// other bit is a generic fault.
        /// </summary>
        const byte PUMP_BLOCKED = 0x01;
        const byte VALVE = 0x02;
        const byte PUMP_FAULT = 0x04;

        object _lock = new object();
        bool _started;
        ValveState _valve_state;

        private FaultMonitor()
        {
            ActiveFaults = new List<ActiveFault>();
        }

        public event HandleFault Fault;

        public List<ActiveFault> ActiveFaults { get; private set; }

        /// <summary>
        /// While set, the pump-blocked bit is ignored, as the diagnostics block the pump on purpose.
        /// </summary>
        public bool InhibitPumpBlockTest { get; set; }

        /// <summary>
        /// While set, as during a firmware upgrade, missed replies and a lost link are no faults.
        /// </summary>
        public bool InhibitCommsFault { get; set; }

        public bool OKToCalibrate
        {
            get { return ActiveFaults.Count == 0; }
        }

        /// <summary>
        /// True while a pump fault is active; status names it.
        /// </summary>
        public bool GetPumpStatus(out string status)
        {
            return GetStatus(out status, FaultType.pumpblocked, FaultType.pumpfault);
        }

        public bool GetValveStatus(out string status)
        {
            return GetStatus(out status, FaultType.valve);
        }

        public void Start()
        {
            if (_started == false)
            {
                _started = true;
                PingEnforcer.Instance.SystemStateUpdate += Instance_SystemStateUpdate;
                PingEnforcer.Instance.ValveStatus += Instance_ValveStatus;
                Communicator.Instance.MessageTimeout += Instance_MessageTimeout;
            }
        }

        public void Stop()
        {
            if (_started == true)
            {
                _started = false;
                PingEnforcer.Instance.SystemStateUpdate -= Instance_SystemStateUpdate;
                PingEnforcer.Instance.ValveStatus -= Instance_ValveStatus;
                Communicator.Instance.MessageTimeout -= Instance_MessageTimeout;
            }
        }

        public void CommsDisconnect()
        {
            if (!InhibitCommsFault)
            {
                Raise(FaultType.commsgone, "USB link lost", null);
            }
        }

        void Instance_ValveStatus(ValveState status)
        {
            _valve_state = status;
        }

        void Instance_MessageTimeout(ICommsMessage m)
        {
            if (!InhibitCommsFault)
            {
                Raise(FaultType.commstimeout, "No reply from the unit", m);
            }
        }

        /// <summary>
        /// A system state reply also shows that the unit answers again, which ends the comms faults.
        /// </summary>
        void Instance_SystemStateUpdate(SystemState s)
        {
            Clear(FaultType.commstimeout);
            Clear(FaultType.commsgone);

            Set(FaultType.pumpblocked, (s.Faults & PUMP_BLOCKED) != 0 && !InhibitPumpBlockTest, "Pump blocked", s);
            Set(FaultType.valve, (s.Faults & VALVE) != 0, "Valve fault", s);
            Set(FaultType.pumpfault, (s.Faults & PUMP_FAULT) != 0, "Pump fault", s);
            Set(FaultType.generic, (s.Faults & ~(PUMP_BLOCKED | VALVE | PUMP_FAULT)) != 0, "Fault bits " + s.Faults.ToString("X2"), s);
        }

        void Set(FaultType type, bool fault, string detail, ICommsMessage m)
        {
            if (fault)
            {
                Raise(type, detail, m);
            }
            else
            {
                Clear(type);
            }
        }

        /// <summary>
        /// A fault already active is not raised again. The fault keeps a copy of the last reported
        /// valve state, so later valve replies do not change it.
        /// </summary>
        void Raise(FaultType type, string detail, ICommsMessage m)
        {
            ActiveFault af;
            lock (_lock)
            {
                if (ActiveFaults.Any(f => f.FaultType == type))
                {
                    return;
                }

                ValveState valves = null;
                if (_valve_state?.RawData != null)
                {
                    valves = new ValveState();
                    valves.SetResponse(_valve_state.RawData);
                }
                af = new ActiveFault() { FaultType = type, ValveState = valves, Fault = type.ToString(), Detail = detail, Message = m };
                ActiveFaults.Add(af);
            }

            ComplianceDebug.Log.Debug("Fault raised: " + type + " " + detail);
            EnforcerFaultLog.Instance.Add(af);
            Fault?.Invoke(true, af);
        }

        void Clear(FaultType type)
        {
            ActiveFault af;
            lock (_lock)
            {
                af = ActiveFaults.FirstOrDefault(f => f.FaultType == type);
                if (af == null)
                {
                    return;
                }
                ActiveFaults.Remove(af);
            }

            ComplianceDebug.Log.Debug("Fault cleared: " + type);
            Fault?.Invoke(false, af);
        }

        bool GetStatus(out string status, params FaultType[] types)
        {
            lock (_lock)
            {
                status = string.Join(", ", ActiveFaults.Where(f => types.Contains(f.FaultType)).Select(f => f.Detail));
            }
            return status.Length > 0;
        }
    }

    /// <summary>
    /// One fault while it lasts, with the valve state reported when it was raised.
    /// </summary>
    public class ActiveFault : IEnforcerFault
    {
        public FaultType FaultType { get; set; }
        public ValveState ValveState { get; set; }

        public string Fault { get; set; }
        public string Detail { get; set; }
        public ICommsMessage Message { get; set; }
    }
}
