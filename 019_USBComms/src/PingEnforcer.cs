/*
 * Polls the gas sampling unit through the Communicator queue and turns its replies into events and
 * state that other parts listen to. A background loop, started by the singleton's constructor,
 * asks about once a second for lid status and every sixth pass for battery and system state. It
 * marks the unit unavailable on timeouts or a debounced disconnect. Pump, valve, coil and
 * alarm-test commands are queued as messages whose handlers raise events, and one shared
 * ValveState holds the wanted position of every valve. A fresh-air flush chains a valve
 * confirmation, the pump start and a timed shutdown.
 */
using System;
using System.Threading.Tasks;
using USBComms.Comms;
using CommonComms;
using ComplianceInterfaces;
using System.Threading;

namespace USBComms
{
    public class PingEnforcer
    {
        private static PingEnforcer _instance;
        public static PingEnforcer Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new PingEnforcer();
                }
                return _instance;
            }
        }

        LEDController LEDController;

        /// <summary>
        /// _running keeps the poll loop alive; PingLock guards its check-and-set in Start and Stop,
        /// and _killEvent ends the loop's one-second wait early when Stop is called.
        /// </summary>
        bool _running;
        int _generation;
        object PingLock = new object();
        AutoResetEvent _killEvent;

        /// <summary>
        /// Reset to false each time polling starts.
        /// </summary>
        public bool OverrideLidControlNFCClose { get; set; }

        /// <summary>
        /// Creating the instance starts polling at once, so the first use of Instance begins
        /// talking to the unit; both statuses start unavailable until a lid reply arrives.
        /// </summary>
        private PingEnforcer()
        {            
            _killEvent = new AutoResetEvent(false);
            SensorState = new EnforcerSensorStatus() { Available = false };
            LastStatus = new EnforcerSystemStatus() { Available = false };
            LEDController = USBComms.LEDController.Instance;
            FaultMonitor.Instance.Fault += Instance_PumpFault;

            // Set before the poll loop starts, as the loop reaches Instance through LEDController.
            _instance = this;
            Start();
        }

        /// <summary>
        /// Reacts only to newly raised generic, valve or pump faults, not to cleared ones. Passing
        /// true bypasses the flush guard and leaves the bottle LEDs to LEDController, which colours
        /// the faulted valves red.
        /// </summary>
        private void Instance_PumpFault(bool fault, ActiveFault af)
        {
            if (af == null) return;
            if (fault == false) return;

            if (af.FaultType == FaultType.generic || af.FaultType == FaultType.valve || af.FaultType == FaultType.pumpfault)
            {
                ComplianceDebug.Log.Debug("Pump/Valve fault switching off valves and pump");
                SwitchOffValvesAndPump(true);
            }
        }

        public delegate void HandleEnforcerStatus(EnforcerSystemStatus s);
        public event HandleEnforcerStatus EnforcerStatusUpdate;

        public delegate void HandleEnforcerSensorStatus(EnforcerSensorStatus s);
        public event HandleEnforcerSensorStatus EnforcerSensorUpdate;

        public void ReadFlowSensors()
        {
            // Each call builds a new FlowSensors message; its handler detaches after the first
            // reply and raises FlowStatus with that message.
            var flow = new FlowSensors();
            flow.MessageResponse += Sensors_MessageResponse1;
            Communicator.Instance.QueueMessage(flow);
        }

        public delegate void HandleFlowStatus(FlowSensors flows);
        public event HandleFlowStatus FlowStatus;
        void Sensors_MessageResponse1(ICommsMessage m)
        {
            m.MessageResponse -= Sensors_MessageResponse1;
            FlowStatus?.Invoke(m as FlowSensors);
        }

        public void SwitchOffValvesAndPump(bool fault = false)
        {
            // A normal call does nothing during a fresh-air flush, so the flush's pump and valves
            // keep running; a fault call always goes ahead.
            if (!fault && IsFreshAirFlushing)
            {
                ComplianceDebug.Log.Debug("Fresh air flush prevents switch off pump");
                return;
            }

            // A fault ends any flush still waiting for fresh air, so the close is not undone.
            if (fault)
            {
                ValveStatus -= FreshAirFlush_ValveStatus;
                IsFreshAirFlushing = false;
            }

            PumpSpeed(0);
            // Called with the default argument, so include_outlet is false here.
            CloseAllValves();

            // On a fault the bottle LEDs are left alone, so the red marks set by LEDController
            // stay visible.
            if (!fault)
            {
                LEDController.Instance.SetAllBottleLED(LEDController.LEDColours.Off, LEDController.LEDStates.Normal);
            }            
        }

        // speed is percentage of maximum RPM
        public void PumpSpeed(Int32 speed)
        {
            var sp = new PumpSpeed();
            sp.Sending = true;

            // Speeds above 100 are clamped, so 150 is sent as 100; each call queues a new
            // PumpSpeed message with its own response and fail handlers.
            if (speed > 100)
            {
                speed = 100;
            }
            
            sp.Speed = (ushort)speed;
            sp.MessageResponse += Spd_MessageResponse;
            sp.MessageFail += Spd_MessageFail;
            Communicator.Instance.QueueMessage(sp);
        }

        void Spd_MessageFail(ICommsMessage m, string why)
        {
            // A failure is only logged; SpeedStatus is not raised.
            m.MessageFail -= Spd_MessageFail;
            ComplianceDebug.Log.Debug("Setting speed failed " + why);
        }

        public delegate void HandleSpeedStatus(PumpSpeed speed, bool fault);
        public event HandleSpeedStatus SpeedStatus;
        void Spd_MessageResponse(ICommsMessage m)
        {
            // Raises SpeedStatus with the message that got the reply, and the fault flag is always
            // false.
            m.MessageResponse -= Spd_MessageResponse;
            SpeedStatus?.Invoke(m as PumpSpeed, false);
        }

        public delegate void HandleCoilStatus(NFCCoilOptions status);
        public event HandleCoilStatus CoilStatus;
        /// <summary>
        /// The selection is confirmed through CoilStatus when the reply arrives, using the Option
        /// held in the reply message.
        /// </summary>
        public void SwitchCoil(NFCCoilOptions option)
        {
            ComplianceDebug.Log.Debug("Selecting coil: " + option.ToString());
            var d = new NFCSelect();
            d.Sending = true;
            d.Option = option;
            d.MessageResponse += NFCSelect_MessageResponse;
            Communicator.Instance.QueueMessage(d);
        }
        void NFCSelect_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= NFCSelect_MessageResponse;
            ComplianceDebug.Log.Debug("Enforcer confirms coil: " + (m as NFCSelect).Option.ToString());
            CoilStatus?.Invoke((m as NFCSelect).Option);
        }

        /// <summary>
        /// time counts the one-second ticks of the background loop, so 30 runs for about 30 seconds
        /// once fresh air is confirmed open. The outlet opens first, then the handler is attached,
        /// then fresh air opens with the inlets auto-closed; the pump waits for the valve
        /// confirmation.
        /// </summary>
        public void FreshAirFlush(Int32 time)
        {
            ComplianceDebug.Log.Debug("Starting fresh air flush for " + time.ToString());

            IsFreshAirFlushing = true;
            _max_fresh_air_time = time;
            FreshAirFlushProgress = 0;
            _fresh_air_time = 0;

            SwitchValve(VALVES.Outlet, true, true);
            ValveStatus += FreshAirFlush_ValveStatus;
            SwitchValve(VALVES.FreshAir, true, true);

            // Bottle 0 is the fresh-air LED, shown green at once instead of waiting for the valve
            // reply.
            LEDController.Instance.SetBottleLED(0, LEDController.LEDColours.Green, LEDController.LEDStates.Normal);
        }

        public Boolean IsFreshAirFlushing { get; set; }
        /// <summary>
        /// Progress runs from 0 to 1: 15 of 30 seconds gives 0.5. It stays at 0 until fresh air is
        /// confirmed open.
        /// </summary>
        public Double FreshAirFlushProgress { get; set; }
        private Int32 _fresh_air_time;
        private Int32 _max_fresh_air_time;

        /// <summary>
        /// Every valve reply is checked until one shows fresh air open. Other replies, such as the
        /// one for the outlet, send the fresh-air command again, so it is retried until confirmed.
        /// </summary>
        private void FreshAirFlush_ValveStatus(ValveState status)
        {
            if (status.FreshAir == true)
            {
                // Detached first so later valve replies cannot start a second timer.
                ValveStatus -= FreshAirFlush_ValveStatus;

                PumpSpeed(ComplianceData.Globals.EnforcerSetup.PumpSpeed);

                // Runs off the event thread; a time of zero or less skips the loop and ends the
                // flush at once. At the end every valve closes, the outlet included, and only then
                // is IsFreshAirFlushing cleared.
                Task.Run(() =>
                {
                    while (_fresh_air_time < _max_fresh_air_time)
                    {
                        Thread.Sleep(1000);
                        _fresh_air_time++;
                        FreshAirFlushProgress = (Double)_fresh_air_time / (Double)_max_fresh_air_time;
                    }
                    ComplianceDebug.Log.Debug("Finished fresh air flush");
                    PumpSpeed(0);
                    CloseAllValves(true);
                    IsFreshAirFlushing = false;
                });
            }
            else
            {
                SwitchValve(VALVES.FreshAir, true, true);
            }
        }

        public delegate void HandleValveStatus(ValveState status);
        public event HandleValveStatus ValveStatus;
        
        /// <summary>
        /// Queues the shared ValveState with Sending cleared, unlike the switching methods; the
        /// reply reaches ValveStatus through ValveState_MessageResponse.
        /// </summary>
        public void ReadValveState()
        {
            // The shared ValveState is created lazily in three places, and each one attaches the
            // response handler exactly once.
            if (_valveState == null)
            {
                _valveState = new Comms.ValveState();
                _valveState.MessageResponse += ValveState_MessageResponse;
            }

            _valveState.Sending = false;
            Communicator.Instance.QueueMessage(_valveState);
        }

        public enum VALVES { FreshAir, Inlet1, Inlet2, Inlet3, Inlet4, Outlet }
        /// <summary>
        /// Changes only the chosen valve in the shared state and sends the whole set. With
        /// auto_close, opening fresh air or one of the four inlets closes the other four, so
        /// opening Inlet2 clears FreshAir, Inlet1, Inlet3 and Inlet4. Closing a valve never touches
        /// the others, and the outlet is always switched on its own.
        /// </summary>
        public void SwitchValve(VALVES v, bool state, bool auto_close = true)
        {
            if (_valveState == null)
            {
                _valveState = new Comms.ValveState();
                _valveState.MessageResponse += ValveState_MessageResponse;
            }

            switch (v)
            {
                case VALVES.FreshAir:
                    _valveState.FreshAir = state;
                    if ((auto_close == true) & (state == true))
                    {
                        _valveState.Inlet1 = false;
                        _valveState.Inlet2 = false;
                        _valveState.Inlet3 = false;
                        _valveState.Inlet4 = false;
                    }
                    break;
                case VALVES.Inlet1:
                    _valveState.Inlet1 = state;
                    if ((auto_close == true) & (state == true))
                    {
                        _valveState.FreshAir = false;
                        _valveState.Inlet2 = false;
                        _valveState.Inlet3 = false;
                        _valveState.Inlet4 = false;
                    }
                    break;
                case VALVES.Inlet2:
                    _valveState.Inlet2 = state;
                    if ((auto_close == true) & (state == true))
                    {
                        _valveState.FreshAir = false;
                        _valveState.Inlet1 = false;
                        _valveState.Inlet3 = false;
                        _valveState.Inlet4 = false;
                    }
                    break;
                case VALVES.Inlet3:
                    _valveState.Inlet3 = state;
                    if ((auto_close == true) & (state == true))
                    {
                        _valveState.FreshAir = false;
                        _valveState.Inlet1 = false;
                        _valveState.Inlet2 = false;
                        _valveState.Inlet4 = false;
                    }
                    break;
                case VALVES.Inlet4:
                    _valveState.Inlet4 = state;
                    if ((auto_close == true) & (state == true))
                    {
                        _valveState.FreshAir = false;
                        _valveState.Inlet1 = false;
                        _valveState.Inlet2 = false;
                        _valveState.Inlet3 = false;
                    }
                    break;
                case VALVES.Outlet:
                    _valveState.Outlet1 = state;
                    break;
                default:
                    break;
            }

            _valveState.Sending = true;
            Communicator.Instance.QueueMessage(_valveState);
        }

        /// <summary>
        /// include_outlet defaults to false, which is how SwitchOffValvesAndPump calls it; the end
        /// of a flush passes true.
        /// </summary>
        public void CloseAllValves(bool include_outlet = false)
        {
            if (_valveState == null)
            {
                _valveState = new Comms.ValveState();
                _valveState.MessageResponse += ValveState_MessageResponse;
            }

            _valveState.CloseAll(include_outlet);
            _valveState.Sending = true;
            Communicator.Instance.QueueMessage(_valveState);
        }

        /// <summary>
        /// Stays attached for the life of the shared ValveState, unlike the other handlers here, so
        /// every valve reply reaches ValveStatus, which LEDController and the flush listen to.
        /// </summary>
        void ValveState_MessageResponse(ICommsMessage m)
        {
            ComplianceDebug.Log.Debug("Enforcer confirms valve: " + (m as Comms.ValveState).ToString());
            ValveStatus?.Invoke(m as Comms.ValveState);
        }

        public delegate void HandleAlarmMonitorUpdate(bool running, EndAlarmTest s);
        public event HandleAlarmMonitorUpdate AlarmMonitorUpdate;

        /// <summary>
        /// async void: the setup is loaded first, then its light and frequency limits are cast to
        /// ushort and sent; AlarmMonitorUpdate(true, null) follows the reply.
        /// </summary>
        public async void StartAlarmMonitor()
        {
            var sam = new StartAlarmTest();

            var es = await Compliance.Data.EnforcerSetup.Load();

            sam.MinimumLightIntensity = (ushort)es.MinimumLightIntensity;
            sam.Frequency0_Min = (ushort)es.Frequency0_Min;
            sam.Frequency0_Max = (ushort)es.Frequency0_Max;
            sam.Frequency1_Min = (ushort)es.Frequency1_Min;
            sam.Frequency1_Max = (ushort)es.Frequency1_Max;

            sam.Sending = true;
            sam.MessageResponse += Start_alarm_MessageResponse;

            ComplianceDebug.Log.Debug("Start alarm monitor");

            Communicator.Instance.QueueMessage(sam);
        }

        void Start_alarm_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= Start_alarm_MessageResponse;

            AlarmMonitorUpdate?.Invoke(true, null);
        }


        /// <summary>
        /// Success and failure both raise AlarmMonitorUpdate with running false and the message,
        /// and each path detaches both handlers so that only one of them fires.
        /// </summary>
        public void StopAlarmMonitor()
        {
            var eam = new EndAlarmTest();
            eam.MessageResponse += EndAlarmTest_MessageResponse;
            eam.MessageFail += EndAlarmTest_MessageFail;

            ComplianceDebug.Log.Debug("Stop alarm monitor");
            Communicator.Instance.QueueMessage(eam);
        }

        void EndAlarmTest_MessageFail(ICommsMessage m, string why)
        {
            ComplianceDebug.Log.Debug("Stop alarm monitor - fail " + why );

            m.MessageFail -= EndAlarmTest_MessageFail;
            m.MessageResponse -= EndAlarmTest_MessageResponse;

            AlarmMonitorUpdate?.Invoke(false, m as EndAlarmTest);
        }

        void EndAlarmTest_MessageResponse(ICommsMessage m)
        {
            m.MessageFail -= EndAlarmTest_MessageFail;
            m.MessageResponse -= EndAlarmTest_MessageResponse;

            AlarmMonitorUpdate?.Invoke(false, m as EndAlarmTest);
        }

        public void Start()
        {
            // Only one loop runs at a time: the flag is checked and set under PingLock, and a
            // second call returns.
            lock (PingLock)
            {
                if (_running)
                {
                    return;
                }

                ComplianceDebug.Log.Debug("PingEnforcer: Start");
                OverrideLidControlNFCClose = false;
                _running = true;
            }
            int gen = Interlocked.Increment(ref _generation);

            Task.Run(() =>
            {
                var com = Communicator.Instance;
                // Any message that times out marks the unit unavailable until the next lid reply.
                com.MessageTimeout -= C_MessageTimeout;
                com.MessageTimeout += C_MessageTimeout;
                // t counts passes between battery and system queries: at 0 they are sent and t
                // becomes 5, then it falls 4, 3, 2, 1, 0, so they go out every sixth pass.
                Int32 t = 0;
                while (_running == true && gen == Volatile.Read(ref _generation))
                {
                    try
                    {
                        if (Communicator.Instance.IsConnected)
                        {
                            // LEDController.Start returns at once when already started; calling it
                            // on each pass resumes LED tracking after a disconnect.
                            LEDController.Instance.Start();

                            FaultMonitor.Instance.Start();

                            // Firmware 0.41 and later answer LidStatus, and earlier versions are
                            // asked for the full Sensors message; both replies go to the same
                            // handler.
                            if (Communicator.Instance.EnforcerVersion >= 0.41)
                            {
                                var ls = new LidStatus();
                                ls.MessageResponse += LidStatus_MessageResponse;
                                com.QueueMessage(ls);
                            }
                            else
                            {
                                var s = new Sensors();
                                s.MessageResponse += LidStatus_MessageResponse;
                                com.QueueMessage(s);
                            }
                            
                            if (t == 0)
                            {
                                var bat = new Battery();
                                bat.MessageResponse += Battery_MessageResponse;
                                com.QueueMessage(bat);

                                var status = new Comms.SystemState();
                                status.MessageResponse += Status_MessageResponse;
                                com.QueueMessage(status);

                                t = 5;
                            }
                            else
                            {
                                t--;
                            }                            
                        }
                        else
                        {
                            ComplianceDebug.Log.Debug("Detected comms disconnect - debouncing");

                            // Debounce: waits up to 50 × 100 ms = 5 s for the link to return
                            // before treating it as lost.
                            for (Int32 c = 50; c > 0 && Communicator.Instance.IsConnected == false; c--)
                            {
                                Thread.Sleep(100);
                            }


                            if (Communicator.Instance.IsConnected == false)
                            {
                                ComplianceDebug.Log.Debug("Detected comms disconnect - debounced - still disconnected");
                                FaultMonitor.Instance.CommsDisconnect();
                                FaultMonitor.Instance.Stop();
                                LEDController.Instance.Stop();

                                LastStatus = new EnforcerSystemStatus() { Available = false };
                                // Resetting t makes battery and system state be requested on the
                                // first pass after reconnecting.
                                t = 0;
                            }
                            else
                            {
                                ComplianceDebug.Log.Debug("Detected comms disconnect - reconnected");
                            }
                        }
                    }
                    catch (AggregateException ex)
                    {
                        // All inner exceptions are marked handled; a task cancellation among them
                        // ends the loop after this pass.
                        ex.Handle((x) =>
                        {
                            return true;
                        });

                        foreach (var ex1 in ex.InnerExceptions)
                        {
                            if (ex1 is TaskCanceledException)
                            {
                                ComplianceDebug.Log.Error("PingEnforcer TaskCanceledException");
                                _running = false;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Any other error marks the unit unavailable, and polling carries on.
                        LastStatus = new EnforcerSystemStatus() { Available = false };
                    }

                    // Waits up to one second between passes; Stop sets the event to end the wait
                    // early.
                    _killEvent.WaitOne(1000);
                }
            });
        }

        void Status_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= Status_MessageResponse;

            if (m is SystemState)
            {
                // Setting the property raises SystemStateUpdate, which drives the system LED.
                SystemState = m as Comms.SystemState;
            }
        }

        void Battery_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= Battery_MessageResponse;

            if (m is Battery)
            {
                // Setting the property raises BatteryStateUpdate, which picks yellow or green for
                // the system LED.
                BatteryState = m as Comms.Battery;
            }
        }
        
        /// <summary>
        /// Every set raises EnforcerStatusUpdate, even when the value is unchanged.
        /// </summary>
        public EnforcerSystemStatus LastStatus 
        {
            get
            {
                return _LastStatus;
            }
            set
            {
                _LastStatus = value;
                EnforcerStatusUpdate?.Invoke(_LastStatus);
            }
        }


        /// <summary>
        /// Every set raises EnforcerSensorUpdate, once per lid reply.
        /// </summary>
        public EnforcerSensorStatus SensorState 
        {
            get
            {
                return _SensorState;
            }
            set
            {
                _SensorState = value;
                EnforcerSensorUpdate?.Invoke(_SensorState);
            }
        }
        
        private EnforcerSystemStatus _LastStatus;
        private EnforcerSensorStatus _SensorState;

        private ValveState _valveState;

        public delegate void HandleBatteryStateUpdate(Battery s);
        public event HandleBatteryStateUpdate BatteryStateUpdate;

        public delegate void HandleSystemStateUpdate(Comms.SystemState s);
        public event HandleSystemStateUpdate SystemStateUpdate;
        public Battery BatteryState { 
            get
            {
                return _BatteryState;
            }
            set
            {
                _BatteryState = value;
                BatteryStateUpdate?.Invoke(_BatteryState);
            }
        }
        public SystemState SystemState { 
            get
            {
                return _SystemState;
            }
            set
            {
                _SystemState = value;
                SystemStateUpdate?.Invoke(_SystemState);
            }        
        }
        Battery _BatteryState;
        SystemState _SystemState;

        void LidStatus_MessageResponse(ICommsMessage m)
        {
            // LidStatus replies carry only the lid, so they are wrapped in a Sensors with just Lid
            // set; older Sensors replies are used whole.
            if (m is LidStatus)
            {
                var ls = m as LidStatus;
                SensorState = new EnforcerSensorStatus() { Available = true, State = new Sensors() { Lid = ls.Lid } };
            }
            else
            {
                SensorState = new EnforcerSensorStatus() { Available = true, State = m as Sensors };
            }

            // LastStatus is replaced only on the change to available, so EnforcerStatusUpdate
            // fires once per return to contact rather than every second.
            if (LastStatus.Available == false)
            {
                LastStatus = new EnforcerSystemStatus() { Available = true };
            }
            m.MessageResponse -= LidStatus_MessageResponse;
        }

        void C_MessageTimeout(ICommsMessage m)
        {
            // Fired for any queued message that times out, not only for poll messages.
            LastStatus = new EnforcerSystemStatus() { Available = false };
        }

        /// <summary>
        /// Ends the poll loop after its current pass; the LEDs and fault monitoring are not stopped
        /// here.
        /// </summary>
        public void Stop()
        {
            lock (PingLock)
            {
                ComplianceDebug.Log.Debug("PingEnforcer: Stop");
                _running = false;
                _killEvent.Set();
            }
        }
    }
    /// <summary>
    /// Available becomes true when the unit answers a lid query, and false after a timeout, an
    /// error or a debounced disconnect.
    /// </summary>
    public class EnforcerSystemStatus
    {
        public Boolean Available { get; set; }
        public UInt16 AlarmState { get; set; }
    }

    public class EnforcerSensorStatus
    {
        public Boolean Available { get; set; }
        public Sensors State { get; set; }
        /// <summary>
        /// Starts State as an empty Sensors, so it is not null before any reply.
        /// </summary>
        public EnforcerSensorStatus() { State = new Sensors(); }
    }
}
