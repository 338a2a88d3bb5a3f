using CommonComms;
using CommonDevice;
using ComplianceData;
using ComplianceDebug;
using ComplianceInterfaces;
using Language.ResX;
using PDMPRO.Comms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace PDMPRO.Datalog
{
    /// <summary>
    /// This class extracts log sessions from the device and creates DataLog objects from it
    /// These DataLog objects can then be used to create a data log file or to show the graph
    /// This raises two particular problems
    /// 1: Some devices cannot access all sessions at the same time. In this case we may need the user to choose
    /// which sessions to download
    /// 2: By definition log sessions are large and so it can take some time to download. Better do it in the background
    /// and update the progress bar
    /// We have to make the class a RX observable so that we can asynchronously report the progress
    /// </summary>
    public class LogExtractor : IDeviceLogExtractor
    {
        /// <summary>
        /// Receives LogProgress updates for the download started by ExtractLogSession; replaced on
        /// each new subscription, so only one download at a time is tracked.
        /// </summary>
        IObserver<ILogProgress> _logobserver;
        ILogSession _session;
        // this is a running total of the confirmed storage received so far
        int _download_offset;
        // what we asked for in the last block of storage
        int _download_length;
        // Output data
        DataLog _log;

        //Snapshot0 has the Serial number in it which we need
        Snapshot0 snapshot0;
        IDevice _device;
        /// <summary>
        /// We have to process the messages asynchronously and so we need these extra variables outside
        /// the message processing code
        /// </summary>
        LogHeader _header;
        List<SensorSnapshot> sensorSnapshots;
        int _required_sensor_snapshots;
        int _count_sensor_snapshots;
        IDeviceCommunicator _communicator;
        /// <summary>
        /// Shared by both the session listing and the log download, so stopping either also stops
        /// the other if both run on this instance.
        /// </summary>
        bool _abort;

        //Local state for fetch of session list
        IObserver<ISessionProgress> _observer;
        int _first_session;
        int _last_session;

        public LogExtractor()
        {
        }


        #region IDeviceLogExtractor Members

        public bool CanDeleteSessions
        {
            get { return true; }
        }

        public bool CanDeleteAll
        {
            get { return true; }
        }

        public bool AvailableViaBLE
        {
            get { return true; }
        }

        public bool AvailableViaDock
        {
            get { return false; }
        }

        /// <summary>
        /// Asks for the next block of readings starting at _download_offset, at most 38 readings
        /// per block. For example, with 100 saved readings the requests are 38 at 0, 38 at 38 and
        /// 24 at 76.
        /// </summary>
        private void RequestNextBlock()
        {
            Comms.SessionData m = new Comms.SessionData();
            m.HasTemperature = (_session as Comms.SessionSummary).HasTemperature;
            m.DownloadOffset = (UInt32) _download_offset;
            _download_length = 38;
            // Caps the last block at the readings still left so the request never goes past
            // NumberSavedReadings.
            if ((_download_length) > (_session.NumberSavedReadings - _download_offset))
            {
                _download_length = _session.NumberSavedReadings - _download_offset;
            }
            m.DownloadLength = _download_length;
            m.SessionNumber = _session.Session;
            Log.Debug("Request Block of " + _download_length.ToString() + " at offset " + _download_offset.ToString());
            // The handler detaches itself in Data_MessageResponse, so each queued block fires it
            // only once.
            m.MessageResponse += Data_MessageResponse;
            _communicator.QueueMessage(m);
        }

        /// <summary>
        /// Handles one block of readings: appends it, moves the offset on, and then either asks for
        /// the next block or finishes.
        /// </summary>
        private void Data_MessageResponse(ICommsMessage m)
        {
            // Reuses the sensor configs of the first sensor snapshot so the readings decode
            // against the same sensors as the header.
            m.MessageResponse -= Data_MessageResponse;
            (m as Comms.SessionData).SetSensorData(0, this.sensorSnapshots[0].Sensor0);
            (m as Comms.SessionData).SetSensorData(1, this.sensorSnapshots[0].Sensor1);
            (m as Comms.SessionData).Session = _session as Comms.SessionSummary;
            Log.Debug("Got data at offset " + _download_offset.ToString());
            _log.AppendData(m as ILogReadingProvider);
            // The offset moves by the count the device really returned, which may be less than was
            // asked for.
            _download_offset += (m as Comms.SessionData).NumberReadings;
            // Stops when aborted, when a block comes back empty (a zero count would otherwise
            // repeat the same request forever), or when every saved reading has arrived.
            if ((_abort == false) && ((m as Comms.SessionData).NumberReadings > 0) && (_download_offset < _session.NumberSavedReadings))
            {
                LogProgress p = new LogProgress();
                p.Failed = false;
                p.Finished = false;
                p.LogData = _log;
                _logobserver.OnNext(p);
                RequestNextBlock();
            }
            else
            {
                // This branch also runs after an abort or an empty block, so progress is reported
                // as Finished and the partial log is still saved.
                Log.Debug("All data downloaded");
                LogProgress p = new LogProgress();
                p.Failed = false;
                p.Finished = true;
                p.LogData = _log;
                _logobserver.OnNext(p);
                // The serial number from snapshot0 is validated as a path string, with "Invalid"
                // as the fallback, because it becomes part of the saved log's name.
                _log.Save(_device.SettingName, snapshot0.SerialNumber.Setting.ValidatePathString("Invalid"));
                // Unhooks the communicator events hooked in ExtractLogSession; this happens only
                // on this finishing path.
                _communicator.IncomingMessage -= _communicator_IncomingMessage;
                _communicator.MessageTimeout -= _communicator_MessageTimeout;
                _logobserver.OnCompleted();
            }
        }

        /// <summary>
        /// Sends the delete and does not wait; DeleteSession does not await a reply.
        /// </summary>
        public void DeleteSession(IDevice device, IDeviceCommunicator communicator, ILogSession session)
        {
            Comms.DeleteSession m = new Comms.DeleteSession() { Session = (UInt16) session.Session };
            communicator.QueueMessage(m);
        }

        /// <summary>
        /// Retrieve the log data from a given session
        /// </summary>
        /// <param name="device">Device that supports the logger</param>
        /// <param name="communicator">Connection to the device</param>
        /// <param name="method">How are we getting it (ignored)</param>
        /// <param name="session">Which session</param>
        /// <returns>Returned asynchronously as an observable</returns>
        public IObservable<ILogProgress> ExtractLogSession(IDevice device, IDeviceCommunicator communicator, UpgradeMethods method, ILogSession session)
        {
            // The whole download starts on subscribe and runs as a chain of message responses:
            // snapshot0, then the sensor snapshots, then the data blocks.
            return Observable.Create<ILogProgress>(ob =>
            {
                _logobserver = ob;
                _abort = false;
                //store some values in local variables so that the messages can access them
                _device = device;
                _session = session;
                Log.Debug("Start download of session " + session.Session.ToString());
                _communicator = communicator;
                _communicator.IncomingMessage += _communicator_IncomingMessage;
                _communicator.MessageTimeout += _communicator_MessageTimeout;
                _log = new DataLog();
                _log.ReadingsSoFar = 0;
                _log.Session = _session;
                _download_offset = 0;
                //We kick off the retrieval by fetching Snapshot0 which gives us the Serial Number
                snapshot0 = new Snapshot0();
                snapshot0.MessageResponse += Snapshot0_MessageResponse;
                _communicator.QueueMessage(snapshot0);
                // Unsubscribing only sets _abort; a request already queued still completes, and
                // the chain stops at the next response check.
                return Disposable.Create(() =>
                {
                    _abort = true;
                    Log.Debug("Extract Log Subscriber unsubscribed");
                });
            });
        }

        /// <summary>
        /// Once we have snapshot0 we can move on to the first of the SensorSnapshots
        /// </summary>
        /// <param name="m"></param>
        private void Snapshot0_MessageResponse(ICommsMessage m)
        {
            Log.Debug("Got snapshot0 response");
            sensorSnapshots = new List<SensorSnapshot>();
            _required_sensor_snapshots = 0;
            _count_sensor_snapshots = 0;
            if (_device != null)
            {
                // The device's serial number is set here; LogHeader reads it back through _device.
                _device.SerialNumber = (m as Snapshot0).SerialNumber.Setting;
                for (int i = 0; i < _device.SensorSlots.Count; i += 2)
                {
                    _required_sensor_snapshots += 1;
                    SensorSnapshot s = new SensorSnapshot();
                    s.SensorPair = (byte)(i / 2);
                    s.MessageResponse += SensorSnapshot_MessageResponse;
                    _communicator.QueueMessage(s);
                }
            }
        }

        //When we have received all of the sensor snapshots we can fetch from the first Offset
        private void SensorSnapshot_MessageResponse(ICommsMessage m)
        {
            if (m is SensorSnapshot)
            {
                Log.Debug("Got sensorsnapshot response");
                m.MessageResponse -= SensorSnapshot_MessageResponse;
                (m as SensorSnapshot).ResolveSensorDefinitions(_device);
                Log.Debug("Got sensorsnapshot " + (m as SensorSnapshot).SensorPair.ToString() + " in ViewModel");
                sensorSnapshots.Add(m as SensorSnapshot);
                (_log.Session as Comms.SessionSummary).SetSensorData(0, sensorSnapshots[0].Sensor0);
                (_log.Session as Comms.SessionSummary).SetSensorData(1, sensorSnapshots[0].Sensor1);
                _header = new LogHeader(_device, _log.Session as Comms.SessionSummary, m as SensorSnapshot);
                _log.AddHeader(_header);
                _count_sensor_snapshots += 1;
                //only when we have received all the sensor snapshots do we continue to request the data
                if (_count_sensor_snapshots >= _required_sensor_snapshots)
                {
                    RequestNextBlock();
                }
            }
        }

        /// <summary>
        /// Fetch a list of sessions
        /// </summary>
        /// <param name="communicator">An object representing the channel e.g. BLE or USB</param>
        /// <param name="method">We ignore this for the moment</param>
        /// <returns>An observable list of log Sessions</returns>
        public IObservable<ISessionProgress> ExtractSessions(IDeviceCommunicator communicator, UpgradeMethods method)
        {
            // Lists the sessions by asking for the count and then fetching each summary, from
            // First to Last inclusive, one at a time.
            return Observable.Create<ISessionProgress>(ob =>
            {
                //store the observer and abort in local variables
                _observer = ob;
                _abort = false;
                //Now that we have stored locally we can fetch from the device
                _communicator = communicator;
                _communicator.IncomingMessage += _communicator_IncomingMessage;
                _communicator.MessageTimeout += _communicator_MessageTimeout;
                Comms.SessionCount m = new Comms.SessionCount();
                m.MessageResponse += Count_MessageResponse;
                _communicator.QueueMessage(m);
                return Disposable.Create(() =>
                {
                    _abort = true;
                    Log.Debug("Subscriber unsubscribed");
                });
            });
        }

        /// <summary>
        /// The response to SessionCount gives us the information we need to fetch the actual session summaries.
        /// </summary>
        /// <param name="m"></param>
        private void Count_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= Count_MessageResponse;
            _first_session = (m as Comms.SessionCount).First;
            _last_session = (m as Comms.SessionCount).Last;
            // No summary is fetched when First is greater than Last; the list is simply completed.
            if (_first_session > _last_session)
            {
                _communicator.IncomingMessage -= _communicator_IncomingMessage;
                _communicator.MessageTimeout -= _communicator_MessageTimeout;
                _observer.OnCompleted();
                return;
            }
            FetchSession(_first_session);
        }

        /// <summary>
        /// Fetch a session from the device
        /// </summary>
        /// <param name="session">The session number</param>
        private void FetchSession(int session)
        {
            Log.Debug("Requesting session summary " + session.ToString());
            Comms.SessionSummary m = new Comms.SessionSummary();
            m.Session = session;
            m.MessageResponse += Summary_MessageResponse;
            _communicator.QueueMessage(m);
        }

        /// <summary>
        /// The response to SessionSummary is what we actually want
        /// We run this recursively for all the sessions
        /// </summary>
        /// <param name="m"></param>
        private void Summary_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= Summary_MessageResponse;
            SessionProgress sp = new SessionProgress();
            sp.Finished = false;
            sp.LogSession = m as ILogSession;
            int i = (m as Comms.SessionSummary).Session;
            Log.Debug("Got session summary " + i.ToString());
            _observer.OnNext(sp);
            //and recursively get the rest of them
            i++;
            if ((_abort == false) && (i <= _last_session))
            {
                FetchSession(i);
            }
            else
            {
                // Completes the observable and unhooks the events both at the normal end and after
                // an abort. SessionProgress.Finished is never set to true here; the stream's
                // completion marks the end.
                _communicator.IncomingMessage -= _communicator_IncomingMessage;
                _communicator.MessageTimeout -= _communicator_MessageTimeout;
                _observer.OnCompleted();
                return;
            }
        }

        //A timed out log block ends the download as failed; other timeouts are ignored here
        void _communicator_MessageTimeout(ICommsMessage m)
        {
            if (m is Comms.SessionData)
            {
                m.MessageResponse -= Data_MessageResponse;
                _communicator.IncomingMessage -= _communicator_IncomingMessage;
                _communicator.MessageTimeout -= _communicator_MessageTimeout;
                LogProgress p = new LogProgress();
                p.Failed = true;
                p.Finished = true;
                p.LogData = _log;
                _logobserver.OnNext(p);
                _logobserver.OnCompleted();
            }
        }

        //If the communicator is not focused on the LogExtractor then we don't want to trouble ourselves with these
        void _communicator_IncomingMessage(ICommsMessage m)
        {
        }

        public void Stop()
        {
            _abort = true;
        }

        public void DeleteAllLogs(IDevice device, IDeviceCommunicator communicator)
        {
            ClearLog m = new ClearLog();
            communicator.QueueMessage(m);
        }

        #endregion


        #region IDeviceLogExtractor Members


        public void DeleteAllLogs(IDevice device, ICommsMessage basemessage)
        {
            throw new NotSupportedException();
        }

        public IObservable<ISessionProgress> ExtractSessions(ICommsMessage basemessage, UpgradeMethods method)
        {
            throw new NotSupportedException();
        }

        public void DeleteSession(IDevice device, ICommsMessage basemessage, ILogSession session)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The overloads that take an ICommsMessage are not supported by this device and always
        /// throw.
        /// </summary>
        public IObservable<ILogProgress> ExtractLogSession(IDevice device, ICommsMessage basemessage, UpgradeMethods method, List<ILogSession> sessions, ICommsMessage snapshot0)
        {
            throw new NotSupportedException();
        }

        #endregion
    }

    /// <summary>
    /// Used to report the progress of extracting log sessions
    /// </summary>
    public class SessionProgress : ISessionProgress
    {
        #region ISessionProgress Members

        /// <summary>
        /// The most recently retrieved log session
        /// </summary>
        public ILogSession LogSession { get; set; }

        /// <summary>
        /// True when session enumeration is complete
        /// </summary>
        public bool Finished { get; set; }

        #endregion
    }

    /// <summary>
    /// Used to report the progress of downloading the log session
    /// </summary>
    public class LogProgress : ILogProgress
    {
        #region ILogProgress Members

        /// <summary>
        /// The data downloaded so far
        /// </summary>
        public ILogData LogData { get; set; }

        /// <summary>
        /// True when downloading complete
        /// </summary>
        public bool Finished { get; set; }

        /// <summary>
        /// True if the download has failed
        /// </summary>
        public bool Failed { get; set; }

        #endregion
    }

    /// <summary>
    /// This provides details of the log session to the data log
    /// The intention is that the Log Session object is generically available between
    /// recorders
    /// </summary>
    public class LogHeader : ILogHeaderProvider
    {
        IDevice _device;
        Comms.SessionSummary _session;
        SensorSnapshot _sensors;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="device">IDevice - we need this for some parameters</param>
        /// <param name="session">The session that we want to present</param>
        /// <param name="sensors">The sensors that we want to present</param>
        public LogHeader(IDevice device, Comms.SessionSummary session, SensorSnapshot sensors)
        {
            _device = device;
            _session = session;
            _sensors = sensors;
        }
        #region ILogHeaderProvider Members

        public string DeviceName
        {
            get { return _device.Name; }
        }

        public string SerialNumber
        {
            get { return _device.SerialNumber; }
        }

        public string UserID
        {
            get { return ""; }
        }

        public IAlarmConfig Alarms
        {
            get { return _session; }
        }

        /// <summary>
        /// Two gas channels, plus a third for temperature when the session records it.
        /// </summary>
        public int NumberChannels
        {
            get
            {
                if (_session.HasTemperature)
                {
                    return 3;
                }
                else
                {
                    return 2;
                }
            }
        }

        public double Interval
        {
            get { return _session.Interval; }
        }

        public DateTime StartDate
        {
            get { return _session.StartDate; }
        }


        /// <summary>
        /// Channel 2 is temperature and channel 0 is Sensor0; every other channel number falls back
        /// to Sensor1. It always returns true, with empty strings when the sensor type is not
        /// known.
        /// </summary>
        public bool GetChannelHeader(int channel, out string label, out string units)
        {
            if (channel == 2)
            {
                //Temperature
                label = AppResources.AbbreviatedTemperature;
                units = "°C";
            }
            else
            {
                SensorConfig s;
                if (channel == 0)
                {
                    s = _sensors.Sensor0;
                }
                else
                {
                    s = _sensors.Sensor1;
                }
                SensorDefinition sensor = (from f in SensorDefinitions.Sensors where f.ID == (long)s.SensorType select f).FirstOrDefault<SensorDefinition>();
                if (sensor != null)
                {
                    label = sensor.Label;
                    if (sensor is IGasSensorDefinition)
                    {
                        // Gas sensors add the gas name so that channels with the same sensor type
                        // can be told apart.
                        label = label + " (" +  s.GasName + ")";
                    }
                    units = sensor.Units;
                }
                else
                {
                    label = "";
                    units = "";
                }
            }
            return true;
        }
        #endregion

    }
}
