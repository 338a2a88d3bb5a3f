/*
 * Keeps the unit's four LEDs in step with its state. Once started, this singleton listens to
 * PingEnforcer's battery, system-state and valve events and to FaultMonitor faults, and turns each
 * one into a colour. The system LED is red for any fault, and otherwise yellow on battery and
 * green on mains power. Bottle LEDs are green for open valves and red for valves that were open
 * when a pump or generic fault was raised. Every change goes through one LEDSettings object, so
 * each message carries all four LED values, and Start must run before any events are handled.
 */
using System;
using USBComms.Comms;

namespace USBComms
{
    public class LEDController
    {
        /// <summary>
        /// Created lazily on first use of Instance; the private constructor leaves it stopped.
        /// </summary>
        private static LEDController _instance;
        public static LEDController Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new LEDController();
                }

                return _instance;
            }
        }

        /// <summary>
        /// Serialises SetLED and SetAllBottleLED so two threads cannot edit _ledSetting at once.
        /// </summary>
        private System.Threading.Mutex mutex = new System.Threading.Mutex();

        bool _started;
        /// <summary>
        /// Last valve state reported by PingEnforcer, kept so the bottle LEDs can be restored when
        /// a pump fault clears.
        /// </summary>
        ValveState _last_valve_state;
        /// <summary>
        /// _fault_monitor_fault forces the system LED red while FaultMonitor has any active fault;
        /// _pump_fault stops valve reports from overwriting red bottle LEDs.
        /// </summary>
        bool _fault_monitor_fault, _pump_fault;

        private LEDController()
        {
            _started = false;
        }

        /// <summary>
        /// Latest system and battery reports, null until the first ones arrive; SetSystemLED reads
        /// both.
        /// </summary>
        private SystemState SystemState;
        private Battery Battery;

        /// <summary>
        /// Holds the encoded value of all four LEDs and is sent whole on every change; null means
        /// the next SetLED or SetAllBottleLED builds a new one.
        /// </summary>
        private LEDSettings _ledSetting;

        /// <summary>
        /// PingEnforcer calls this on every poll while connected, so the _started guard keeps the
        /// handlers from being attached more than once.
        /// </summary>
        public void Start()
        {
            if (_started == false)
            {
                _started = true;

                // Forces a new LEDSettings to be built, so LED values from before a Stop are not
                // sent again.
                _ledSetting = null;

                PingEnforcer.Instance.BatteryStateUpdate += Instance_BatteryStateUpdate;
                PingEnforcer.Instance.SystemStateUpdate += Instance_SystemStateUpdate;

                FaultMonitor.Instance.Fault += Instance_PumpFault;
                PingEnforcer.Instance.ValveStatus += Instance_ValveStatus;

                SetLED(LEDS.System, LEDColours.Off, LEDStates.Normal);
            }
        }

        /// <summary>
        /// While a pump fault is latched the reported state is only stored, and the bottle LEDs
        /// keep showing red until the fault clears.
        /// </summary>
        private void Instance_ValveStatus(ValveState status)
        {
            _last_valve_state = status;

            if (!_pump_fault)
            {
                SetBottleLEDsToValve(status);
            }            
        }

        /// <summary>
        /// The system LED follows the count of all active faults, not just this one, so clearing
        /// one of two faults leaves it red.
        /// </summary>
        private void Instance_PumpFault(bool fault, ActiveFault af)
        {
            _fault_monitor_fault = (FaultMonitor.Instance.ActiveFaults.Count > 0);
            ComplianceDebug.Log.Debug("FaultMonitor faults: " + FaultMonitor.Instance.ActiveFaults.Count.ToString());

            SetSystemLED();

            if (af == null) return;

            // Only generic and pump faults touch the bottle LEDs: a raised fault turns its
            // recorded open valves red, and a cleared one shows the last reported valve state
            // again.
            if (af.FaultType == FaultType.generic || af.FaultType == FaultType.pumpfault)
            {
                if (fault)
                {
                    _pump_fault = true;
                    // Only the valves recorded as open in the fault turn red; the other bottle
                    // LEDs keep their current colour.
                    if (af.ValveState != null)
                    {
                        if (af.ValveState.FreshAir) SetBottleLED(0, LEDColours.Red, LEDStates.Normal);
                        if (af.ValveState.Inlet1) SetBottleLED(1, LEDColours.Red, LEDStates.Normal);
                        if (af.ValveState.Inlet2) SetBottleLED(2, LEDColours.Red, LEDStates.Normal);
                    }                    
                }
                else
                {
                    _pump_fault = false;
                    SetBottleLEDsToValve(_last_valve_state);
                }            
            }        
        }

        /// <summary>
        /// Bottle index 0 is the fresh-air valve, and 1 and 2 are Inlet1 and Inlet2; Inlet3 and
        /// Inlet4 have no LED here. A null state, as before any report, turns all three off.
        /// </summary>
        private void SetBottleLEDsToValve(ValveState state)
        {
            if (state != null)
            {
                if (state.FreshAir)
                {
                    SetBottleLED(0, LEDColours.Green, LEDStates.Normal);
                }
                else
                {
                    SetBottleLED(0, LEDColours.Off, LEDStates.Normal);
                }
                if (state.Inlet1)
                {
                    SetBottleLED(1, LEDColours.Green, LEDStates.Normal);
                }
                else
                {
                    SetBottleLED(1, LEDColours.Off, LEDStates.Normal);
                }
                if (state.Inlet2)
                {
                    SetBottleLED(2, LEDColours.Green, LEDStates.Normal);
                }
                else
                {
                    SetBottleLED(2, LEDColours.Off, LEDStates.Normal);
                }
            }
            else
            {
                SetAllBottleLED(LEDColours.Off, LEDStates.Normal);
            }
        }

        /// <summary>
        /// Only detaches the handlers; the LEDs keep their last colours and the stored states are
        /// kept.
        /// </summary>
        public void Stop()
        {
            if (_started == true)
            {
                _started = false;

                PingEnforcer.Instance.BatteryStateUpdate -= Instance_BatteryStateUpdate;
                PingEnforcer.Instance.SystemStateUpdate -= Instance_SystemStateUpdate;

                FaultMonitor.Instance.Fault -= Instance_PumpFault;
                PingEnforcer.Instance.ValveStatus -= Instance_ValveStatus;
            }
        }

        private void Instance_SystemStateUpdate(SystemState s)
        {
            SystemState = s;
            SetSystemLED();
        }

        private void Instance_BatteryStateUpdate(Battery s)
        {
            Battery = s;
            SetSystemLED();
        }

        /// <summary>
        /// Red takes priority, then yellow or green from the battery report; off shows only while
        /// there is no fault and no battery report yet. The mask keeps two bits of Power, so the
        /// test holds when the 16 bit is set and the 4 bit is clear: 17 &amp; 20 gives 16 and turns
        /// the LED red, while 20 &amp; 20 gives 20 and does not.
        /// </summary>
        private void SetSystemLED()
        {
            LEDStates state = LEDStates.Normal;
            LEDColours colour = LEDColours.Off;
            if (SystemState != null)
            {
                // power issue
                if ((SystemState.Faults != 0) ||
                    ((SystemState.Power & 20) == 16))
                {
                    state = LEDStates.Normal;
                    colour = LEDColours.Red;
                }
            }

            if (_fault_monitor_fault)
            {
                state = LEDStates.Normal;
                colour = LEDColours.Red;
            }

            if (colour == LEDColours.Off &&
                Battery != null)
            {
                if (Battery.OnBatteryPower)
                {
                    colour = LEDColours.Yellow;
                }
                else
                {
                    colour = LEDColours.Green;
                }
            }

            SetLED(LEDS.System, colour, state);
        }

        /// <summary>
        /// Values 0 to 7 fit the low four bits of the encoded LED byte.
        /// </summary>
        public enum LEDColours        
        {
            Off = 0,
            Red,
            Green,
            Yellow,
            Blue,
            Magenta,
            Cyan,
            White
        };

        /// <summary>
        /// Bottle LEDs follow System, which is why SetBottleLED adds 1 to a zero-based bottle
        /// index.
        /// </summary>
        public enum LEDS
        {
            System = 0,
            Bottle1 = 1,
            Bottle2 = 2,
            Bottle3 = 3
        }

        /// <summary>
        /// Stored in the high four bits of the LED byte.
        /// </summary>
        public enum LEDStates
        {
            Normal = 0,
            Flash1 = 1,
            Flash2 = 2,
            Flash3 = 3
        }

        /// <summary>
        /// bottle is zero-based, so 0 selects Bottle1 and 2 selects Bottle3; an index of 3 maps to
        /// no LED, and SetLED sends the settings unchanged.
        /// </summary>
        public void SetBottleLED(Int32 bottle, LEDColours colour, LEDStates state)
        {
            SetLED((LEDS)(1 + bottle), colour, state);
        }

        public void SetAllBottleLED(LEDColours colour, LEDStates state = LEDStates.Normal)
        {
            // If the lock is not obtained within 500 ms, the change is dropped without a retry.
            if (mutex.WaitOne(500) == false) return;

            try
            {
                // State goes in the high nibble and colour in the low one: Flash1 Red gives (1 <<
                // 4) | 1 = 17, and Normal Green gives 2.
                byte c = (byte)(((byte)state << 4) | (byte)colour);

                // A new settings object starts with the system LED off; an existing one keeps the
                // system LED as it was.
                if (_ledSetting == null)
                {
                    _ledSetting = new Comms.LEDSettings();
                    _ledSetting.SystemLED = 0;
                }

                _ledSetting.Bottle1LED = c;
                _ledSetting.Bottle2LED = c;
                _ledSetting.Bottle3LED = c;

                _ledSetting.AutoSetBrightness();

                _ledSetting.Sending = true;
                Communicator.Instance.QueueMessage(_ledSetting);
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Changes one LED and sends all four, so the other LEDs keep the values last stored in
        /// _ledSetting.
        /// </summary>
        public void SetLED(LEDS led, LEDColours colour, LEDStates state)
        {
            if (mutex.WaitOne(500) == false) return;

            try
            {
                byte c = (byte)(((byte)state << 4) | (byte)colour);

                if (_ledSetting == null)
                {
                    _ledSetting = new Comms.LEDSettings();
                }

                switch (led)
                {
                    case LEDS.Bottle1:
                        _ledSetting.Bottle1LED = c;
                        break;
                    case LEDS.Bottle2:
                        _ledSetting.Bottle2LED = c;
                        break;
                    case LEDS.Bottle3:
                        _ledSetting.Bottle3LED = c;
                        break;
                    case LEDS.System:
                        _ledSetting.SystemLED = c;
                        break;
                    default:
                        break;
                }

                _ledSetting.Sending = true;

                _ledSetting.AutoSetBrightness();

                Communicator.Instance.QueueMessage(_ledSetting);
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }

    }
}
