/*
 * Shows live sensor readings from a device connected over Bluetooth. Open requests snapshot 0; its
 * device type picks a device model, and one sensor-snapshot request is queued per pair of sensor
 * slots. Each snapshot reply adds a channel for every configured sensor, and the view turns ready
 * once all replies are in. A five-second timer then queues battery, live-log-on and
 * live-sensor-data requests while ready and running. Each sensor-data reply updates the channels
 * and builds a remote log, which is sent to the server on every twelfth reply when enabled. Close
 * stops the timer, sends live-log-off and detaches the connection and timeout handlers.
 */
namespace Compliance.ViewModels.DeviceLink
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using BLEComms;
    using CommonComms;
    using CommonDevice;
    using ComplianceCloud;
    using ComplianceData;
    using ComplianceDebug;
    using ComplianceInterfaces;
    using ComplianceLib.Helpers;
    using DeviceFactory;
    using Xamarin.Forms;
    using Xamarin.Essentials;
    using Language.ResX;
    using Communicator = BLEComms.Communicator;

    public class LiveReading : BaseViewWithBackModel
    {
        /// <summary>
        /// When true, GPS is looked up only for readings in which some channel is alarming;
        /// otherwise it is looked up for every reading.
        /// </summary>
        bool sendGPSOnAlarm;
        /// <summary>
        /// Replies since the last server send. Open sets it to 100, so the first reply already
        /// passes the threshold of 12 and is sent at once.
        /// </summary>
        int _send_counter;
        /// <summary>
        /// Set once every requested sensor snapshot has replied and cleared on disconnect; the
        /// timer requests data only while it is true.
        /// </summary>
        bool _ready;
        int _required_sensor_snapshots;
        bool _RealTimeServerStatus;

        int _count_sensor_snapshots;

        public ObservableCollection<LiveReadingChannel> Channels { get; set; }

        List<SensorSnapshot> sensorSnapshots;
        Snapshot0 snapshot0;

        private IDevice _device;
        bool _running;
        /// <summary>
        /// Each Open increments this, and its timer keeps its own value. A timer from an earlier
        /// Open sees a mismatch on its next tick and stops. For example, opening twice leaves the
        /// first timer holding 1 against a current 2.
        /// </summary>
        int _timer_generation;

        public LiveReading()
        {
            this.Title = AppResources.SensorReading;
            this.Channels = new ObservableCollection<LiveReadingChannel>();

            this.Exit = new Command(() => { this.LoadHomeView(true); });
            this.Back = new Command(() => { this.LoadHomeView(true); });
        }

        public override async void Open(Compliance.Interfaces.IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);
            sendGPSOnAlarm = await new Data.Configuration().GetSettingAsBool(Data.Configuration.SettingTypes.SEND_GPS_ON_ALARM);
            this.ConnectionStatus = BLEComms.Helper.IsConnected ? AppResources.Connected : AppResources.Disconnected;
            this.OnPropertyChanged("DeviceName");
            this.OnPropertyChanged("SerialNumber");

            this.OnPropertyChanged("ShowServer");

            BLEComms.Helper.ConnectionStatusChanged += Helper_ConnectionStatusChanged;

            // Channels are cleared before setup is requested, so snapshot replies rebuild the list
            // from empty.
            this.Channels.Clear();

            Communicator.Instance.MessageTimeout += Instance_MessageTimeout;
            this.RequestSetup();

            _send_counter = 100;
            _ready = false;
            _running = true;
            int generation = ++_timer_generation;

            // The callback repeats every 5 seconds while it returns true; the first tick comes 5
            // seconds after Open.
            Device.StartTimer(TimeSpan.FromSeconds(5), () =>
            {
                if (generation != _timer_generation)
                    return false;

                //send request for batteryitems

                if (_ready && _running)
                {
                    BatteryData bd = new BatteryData();
                    bd.MessageResponse += BatteryData_MessageResponse;
                    Communicator.Instance.QueueMessage(bd);

                    LiveLogActive l = new LiveLogActive();
                    l.LogActive = true;
                    l.Sending = true;

                    Communicator.Instance.QueueMessage(l);

                    LiveSensorData sd = new LiveSensorData();
                    sd.MessageResponse += SensorData_MessageResponse;
                    Communicator.Instance.QueueMessage(sd);
                }

                // After Close sets _running false, the next tick queues one more live-log-off and
                // returns false, which ends the timer.
                if ((!_running))
                {
                    LiveLogActive l = new LiveLogActive();
                    l.LogActive = false;
                    l.Sending = true;

                    Communicator.Instance.QueueMessage(l);

                }
                return _running;
            });
        }

        public BatteryData BatteryData { get; set; }
        /// <summary>
        /// Keeps the latest battery reply so its capacity can be added to the next remote log.
        /// </summary>
        void BatteryData_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= BatteryData_MessageResponse;
            this.BatteryData = m as BatteryData;
        }

        public void RequestSetup()
        {
            this.snapshot0 = new Snapshot0();
            this.snapshot0.MessageResponse += Snapshot0_MessageResponse;
            Communicator.Instance.QueueMessage(this.snapshot0);
        }


        /// <summary>
        /// Runs on the main thread because channel values bound to the view are changed here.
        /// </summary>
        void SensorData_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= SensorData_MessageResponse;
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                LiveSensorData sm = m as LiveSensorData;
                RemoteLog log = new RemoteLog();
                log.serial = this.SerialNumber;
                log.device = this.DeviceName;
                log.D = System.DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
                if (this.BatteryData != null)
                    log.bat = this.BatteryData.Capacity.ToString("");
                bool alarming = false;
                string unit = "";
                foreach (SensorData sensor in sm.Sensors)
                {
                    // Readings are matched to channels by sensor number. A sensor with no channel
                    // is skipped and cannot set alarming.
                    LiveReadingChannel readingChannel = this.Channels.FirstOrDefault(f => f.SensorNumber == sensor.SensorNumber);
                    if (readingChannel != null)
                    {
                        readingChannel.Value = readingChannel.SensorConfig.ValueToString(sensor.Value, out unit);
                        readingChannel.Units = unit;

                        // Log properties are found by name from the sensor number plus one. For
                        // example, sensor 0 fills ch1 and ch1alarm; a name with no property is
                        // ignored.
                        var p = typeof(RemoteLog).GetProperty("ch" + (sensor.SensorNumber + 1));
                        if (p != null)
                            p.SetValue(log, readingChannel.Value);
                        if (sensor.AlarmState != 0)
                            alarming = true;
                        var p1 = typeof(RemoteLog).GetProperty("ch" + (sensor.SensorNumber + 1) + "alarm");
                        if (p1 != null)
                            p1.SetValue(log, Convert.ToString(sensor.AlarmState, 2).PadLeft(5, '0'));
                    }
                }
                if (!sendGPSOnAlarm || alarming)
                {
                    log.GPS = await ComplianceLib.Helpers.Location.GetLatLong();
                }
                this._send_counter++;
                // Sends on every twelfth reply. With one reply per 5-second tick, that is about
                // once a minute.
                if (this._send_counter >= 12)
                {
                    this._send_counter = 0;
                    if (this.ShowServer && !string.IsNullOrEmpty(ComplianceCloud.Globals.ServerURL))
                    {
                        Dockster d = new Dockster();
                        bool result = await d.SendLog(log);
                        // Reflects the result of the most recent send only.
                        this.RealTimeServerStatus = result;
                    }
                }
            });
        }

        public bool RealTimeServerStatus
        {
            get { return _RealTimeServerStatus; }
            set { SetProperty(ref _RealTimeServerStatus, value); }
        }

        public bool ShowServer
        {
            get
            {
                // Server sending needs both the cloud and server flags in the global config.
                return ComplianceData.Globals.Config.UseCloud && ComplianceData.Globals.Config.AllowServer;
            }
        }

        void Instance_MessageTimeout(ICommsMessage m)
        {

        }

        /// <summary>
        /// The device type from snapshot 0 picks the device model; an unknown type leaves _device
        /// null and no sensor snapshots are requested.
        /// </summary>
        void Snapshot0_MessageResponse(ICommsMessage m)
        {
            this._device = DeviceFactory.Factory.Instance.Devices.FirstOrDefault(f => f.DeviceType == this.snapshot0.DeviceType.Device);
            if (this._device == null)
                return;

            // Counters and the list are reset so that a repeated setup after reconnection starts
            // fresh.
            this.sensorSnapshots = new List<SensorSnapshot>();
            _required_sensor_snapshots = 0;
            _count_sensor_snapshots = 0;
            // One snapshot per pair of slots. For example, 4 slots give SensorPair 0 and 1, and 3
            // slots also give 2 snapshots.
            for (int pair = 0; pair < this._device.SensorSlots.Count; pair += 2)
            {
                _required_sensor_snapshots++;
                SensorSnapshot ss = new SensorSnapshot() { SensorPair = (byte)(pair / 2) };
                this.sensorSnapshots.Add(ss);
                ss.MessageResponse += SensorSnapshot_MessageResponse;
                Communicator.Instance.QueueMessage(ss);
            }
        }

        void SensorSnapshot_MessageResponse(ICommsMessage m)
        {
            // Only SensorSnapshot replies are handled; each one adds its channels and counts
            // toward readiness.
            if (m is SensorSnapshot)
            {
                m.MessageResponse -= SensorSnapshot_MessageResponse;

                ((SensorSnapshot)m).ResolveSensorDefinitions(this._device);
                Log.Debug("Got sensorsnapshot " + ((SensorSnapshot)m).SensorPair.ToString() + " in ViewModel");
                this.BuildSensorsList(m as SensorSnapshot);

                _count_sensor_snapshots++;
                if (_count_sensor_snapshots >= _required_sensor_snapshots)
                {
                    _ready = true;
                }
            }
        }


        void BuildSensorsList(SensorSnapshot snapshot)
        {
            BuildSensorData(snapshot.Sensor0);
            BuildSensorData(snapshot.Sensor1);
        }

        /// <summary>
        /// A channel is added only for a sensor type above zero that has a known definition. Gas
        /// sensors get the gas name in brackets after the label.
        /// </summary>
        void BuildSensorData(SensorConfig sensorConfig)
        {
            if (sensorConfig.SensorType > 0)
            {
                SensorDefinition sensorDefinition = SensorDefinitions.Sensors.FirstOrDefault(f => f.ID == sensorConfig.SensorType);
                if (sensorDefinition != null)
                {
                    string label = sensorDefinition.Label;
                    if (sensorDefinition is IGasSensorDefinition)
                        label = label + " (" + sensorConfig.GasName + ")";

                    LiveReadingChannel readingChannel = new LiveReadingChannel()
                    {
                        SensorConfig = sensorConfig,
                        Label = label,
                        SensorNumber = sensorConfig.SensorNumber
                    };
                    this.Channels.Add(readingChannel);
                }
            }
        }

        /// <summary>
        /// Runs on the main thread. A reconnect before setup is complete rebuilds the channels and
        /// requests snapshot 0 again. A disconnect clears readiness, so the timer stops requesting
        /// data until setup finishes again.
        /// </summary>
        void Helper_ConnectionStatusChanged(bool connected)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                this.ConnectionStatus = BLEComms.Helper.IsConnected ? AppResources.Connected : AppResources.Disconnected;
                if (connected)
                {
                    if (!_ready)
                    {
                        this.Channels.Clear();
                        this.RequestSetup();
                    }
                }
                else
                {
                    _ready = false;
                }
            }
            );
        }

        /// <summary>
        /// Stops the timer loop, tells the device to turn live logging off, then detaches the
        /// handlers before the base Close.
        /// </summary>
        public override void Close()
        {
            _running = false;

            LiveLogActive l = new LiveLogActive();
            l.LogActive = false;
            l.Sending = true;

            Communicator.Instance.QueueMessage(l);

            BLEComms.Helper.ConnectionStatusChanged -= Helper_ConnectionStatusChanged;
            Communicator.Instance.MessageTimeout -= Instance_MessageTimeout;

            base.Close();
        }

        string _ConnectionStatus;
        public string ConnectionStatus
        {
            get { return _ConnectionStatus; }
            set { SetProperty(ref _ConnectionStatus, value); }
        }

        public string DeviceName
        {
            get
            {
                // Empty when no device is connected; otherwise the connected device is cast to
                // Data.Device for its name.
                if (BLEComms.Helper.ConnectedDevice == null)
                    return "";
                else
                    return ((Data.Device)BLEComms.Helper.ConnectedDevice).DeviceName;
            }
        }

        public string SerialNumber
        {
            get
            {
                // Same lookup as DeviceName, returning the connected device's serial number.
                if (BLEComms.Helper.ConnectedDevice == null)
                    return "";
                else
                    return ((Data.Device)BLEComms.Helper.ConnectedDevice).SerialNumber;
            }
        }
    }
}
