/*
 * Lists and downloads logged sessions over the dock by chaining messages: each response handler
 * builds the next request and puts it in the responding message's FollowUpMessages, so every
 * transfer is a sequence of callbacks rather than a loop. ExtractSessions asks for the session
 * count, then fetches summary page 0 of each session and reports it. ExtractLogSession works
 * through the chosen sessions one at a time: summary pages 0 to 2, then reading blocks, then event
 * blocks, and FinishDownload saves the log and starts the next session. All progress lives in
 * fields shared by the handlers, so two extractions on one instance would overwrite each other's
 * state.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using ComplianceInterfaces;
using Language.ResX;
using ComplianceData;
using SST4.Comms;
using System.IO;
using System.Reactive.Disposables;
using ComplianceDebug;
using CommonComms;
using System.Linq;
using CommonDevice;
using SST4;

namespace SST4.DataLog
{
    public class LogExtractor : IDeviceLogExtractor
    {
        Snapshot0 _snapshot0;
        IDevice _device;
        IObserver<ILogProgress> _logobserver;
        ILogSession _session;
        /// <summary>
        /// Counts readings received during the reading phase and events received during the event
        /// phase; it is reset to 0 at the start of each.
        /// </summary>
        int _download_offset;
        int _download_length;
        ComplianceData.DataLog _log;
        LogHeader _header;
        List<ILogSession> _sessions;
        /// <summary>
        /// Position in _sessions of the session being downloaded; FinishDownload advances it.
        /// </summary>
        int _session_index;
        /// <summary>
        /// Set by Stop or by disposing a subscription; the paging handlers check it before asking
        /// for another block or summary.
        /// </summary>
        bool _abort;
        IObserver<ISessionProgress> _observer;
        int _first_session;
        /// <summary>
        /// Session count from the device, used as an exclusive upper bound when listing sessions.
        /// </summary>
        int _last_session;

        /// <summary>
        /// Logs can only be read over the dock; single sessions cannot be deleted, though all logs
        /// can.
        /// </summary>
        public bool AvailableViaBLE
        {
            get
            {
                return false;
            }
        }

        public bool AvailableViaDock
        {
            get
            {
                return true;
            }
        }

        public bool CanDeleteSessions
        {
            get
            {
                return false;
            }
        }

        public bool CanDeleteAll
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Resets the per-session log and offset, then makes summary page 0 the only follow-up of
        /// basemessage. Its replies go to Summary_page_MessageResponse, which drives the rest of
        /// the session.
        /// </summary>
        void StartSessionDownload(ILogSession session, ICommsMessage basemessage)
        {
            _session = session;

            Log.Debug("Start download of session " + _session.Session.ToString());

            _log = new ComplianceData.DataLog();
            _log.ReadingsSoFar = 0;
            _log.Session = _session;

            _download_offset = 0;

            var summarypage = new SST4SessionData();
            summarypage.MessageResponse += Summary_page_MessageResponse;
            summarypage.Sending = true;
            summarypage.Session = (ushort)_session.Session;
            summarypage.Page = 0;

            basemessage.FollowUpMessages.Clear();
            basemessage.FollowUpMessages.Add(summarypage);
        }

        /// <summary>
        /// Nothing is queued until subscription; each subscription resets state and starts with
        /// sessions[0], so the list must hold at least one session. Disposing only sets _abort: the
        /// current request still completes, and the reading or event paging then ends at its next
        /// response.
        /// </summary>
        public IObservable<ILogProgress> ExtractLogSession(IDevice device, ICommsMessage basemessage, UpgradeMethods method, List<ILogSession> sessions, ICommsMessage snapshot0)
        {
            return Observable.Create<ILogProgress>(ob =>
            {
                _logobserver = ob;
                _abort = false;

                _device = device;
                _sessions = sessions;
                _snapshot0 = snapshot0 as Snapshot0;
                _session_index = 0;

                StartSessionDownload(sessions[_session_index], basemessage);

                return Disposable.Create(() =>
                {
                    _abort = true;
                    Log.Debug("Extract Log Subscriber unsubscribed");
                });
            });
        }

        /// <summary>
        /// The same summary message is reused for each page: for pages 0 and 1 its Page is raised
        /// and it is queued as its own follow-up, so page 0 leads to 1, then 2. Page 0 carries the
        /// availability flags, which are copied onto the session object being downloaded. If page 0
        /// reports no logs, the session is finished unsaved and marked Failed.
        /// </summary>
        void Summary_page_MessageResponse(ICommsMessage m)
        {
            if (m is SST4SessionData)
            {
                SST4SessionData summarypage = m as SST4SessionData;

                Log.Debug("Got summary response " + summarypage.Page.ToString());

                if (summarypage.Page < 2)
                {
                    if (summarypage.Page == 0)
                    {
                        if (!summarypage.LogsAvailable)
                        {
                            Log.Debug("Session " + summarypage.Session.ToString() + " logs no longer available");
                            FinishDownload(m, false);
                            return;
                        }

                        (_session as SST4SessionData).LogsAvailable = summarypage.LogsAvailable;
                        (_session as SST4SessionData).EventsAvailable = summarypage.EventsAvailable;
                    }

                    summarypage.Page++;
                    m.FollowUpMessages.Clear();
                    Log.Debug("Requesting session summary " + summarypage.Session.ToString() + " page " + summarypage.Page.ToString());
                    m.FollowUpMessages.Add(summarypage);
                    return;
                }

                // The handler is only removed now, because the message was reused for every
                // summary page.
                m.MessageResponse -= Summary_page_MessageResponse;

                // SensorConfig is rebuilt in a fixed order, sensors 0 and 1 as pair 0 and sensors
                // 2 and 3 as pair 1, so list positions 0 to 3 follow sensor numbers. A sensor
                // number missing from the summary adds null in its place. _log.Session is the same
                // object as _session, so this changes the caller's session.
                var ss = new SensorSnapshot();
                ss.SensorPair = 0;
                ss.Sensor0 = summarypage.SensorConfig.FirstOrDefault(f => f.SensorNumber == 0);
                ss.Sensor1 = summarypage.SensorConfig.FirstOrDefault(f => f.SensorNumber == 1);
                ss.ResolveSensorDefinitions(_device);
                (_log.Session as SST4SessionData).SensorConfig.Clear();
                (_log.Session as SST4SessionData).SensorConfig.Add(ss.Sensor0);
                (_log.Session as SST4SessionData).SensorConfig.Add(ss.Sensor1);
                ss = new SensorSnapshot();
                ss.SensorPair = 1;
                ss.Sensor0 = summarypage.SensorConfig.FirstOrDefault(f => f.SensorNumber == 2);
                ss.Sensor1 = summarypage.SensorConfig.FirstOrDefault(f => f.SensorNumber == 3);
                ss.ResolveSensorDefinitions(_device);
                (_log.Session as SST4SessionData).SensorConfig.Add(ss.Sensor0);
                (_log.Session as SST4SessionData).SensorConfig.Add(ss.Sensor1);

                // The header is made after the sensor list is rebuilt, since its channel labels
                // are read from that list.
                _header = new LogHeader(_device, _log.Session as SST4SessionData);
                _log.AddHeader(_header);

                RequestNextBlock(m);
            }
        }

        /// <summary>
        /// Each block uses a new message whose Offset is the number of readings received so far.
        /// The session number and HasTemperature come from the current session.
        /// </summary>
        void RequestNextBlock(ICommsMessage m)
        {
            SST4SessionLogs emptymessage = new SST4SessionLogs();
            emptymessage.Sending = true;
            emptymessage.HasTemperature = (_session as SST4SessionData).HasTemperature;
            emptymessage.SessionNumber = (ushort)_session.Session;

            emptymessage.Offset = (ushort)(_download_offset);
            Log.Debug("Request Block for session " + emptymessage.SessionNumber.ToString() + " at offset " + emptymessage.Offset.ToString());

            emptymessage.MessageResponse += Data_MessageResponse;

            m.FollowUpMessages.Clear();
            m.FollowUpMessages.Add(emptymessage);
        }

        /// <summary>
        /// Same pattern as RequestNextBlock, but Offset counts events received so far.
        /// </summary>
        void RequestNextEventBlock(ICommsMessage m)
        {
            var emptymessage = new SST4SessionEvents();
            emptymessage.Sending = true;
            emptymessage.SessionNumber = (ushort)_session.Session;
            emptymessage.Offset = (ushort)(_download_offset);
            Log.Debug("Request Event Block for session " + emptymessage.SessionNumber.ToString() + " at offset " + emptymessage.Offset.ToString());

            emptymessage.MessageResponse += Evt_data_MessageResponse;

            m.FollowUpMessages.Clear();
            m.FollowUpMessages.Add(emptymessage);
        }

        /// <summary>
        /// Session is set before ProcessEvents because the events are decoded with that session's
        /// sensor configs. The offset grows by kept events only. Paging goes on while not aborted,
        /// the page had events and the offset is below the session's NumberOfEvents: with 20 events
        /// in pages of 8 the offset goes 8, 16, 20 and the third reply finishes. EventsDownloaded
        /// is set true whenever paging ends, including after an abort.
        /// </summary>
        void Evt_data_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= Evt_data_MessageResponse;

            Log.Debug("Got event data at offset " + _download_offset.ToString());

            (m as SST4SessionEvents).Session = _session as SST4SessionData;
            (m as SST4SessionEvents).ProcessEvents();

            _log.AppendEventData(m as IEventReadingProvider);

            _download_offset += (m as SST4SessionEvents).NumberOfEvents;

            if (!_abort && (m as SST4SessionEvents).NumberOfEvents > 0 && _download_offset < (_session as SST4SessionData).NumberOfEvents)
            {
                LogProgress lp = new LogProgress();
                lp.Failed = false;
                lp.Finished = false;
                lp.LogData = _log;
                _logobserver.OnNext(lp);

                RequestNextEventBlock(m);
            }
            else
            {
                _log.Session.EventsDownloaded = true;
                (_session as SST4SessionData).EventsDownloaded = true;
                FinishDownload(m);
            }
        }

        /// <summary>
        /// Reading phase: the offset grows by each block's NumberReadings and a progress item is
        /// sent before the next request. Paging stops on abort, on an empty block or once
        /// NumberSavedReadings is reached.
        /// </summary>
        void Data_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= Data_MessageResponse;
            Log.Debug("Got data at offset " + _download_offset.ToString());

            (m as SST4SessionLogs).Session = _session as SST4SessionData;
            
            _log.AppendData(m as ILogReadingProvider);

            _download_offset += (m as SST4SessionLogs).NumberReadings;

            if (!_abort && (m as SST4SessionLogs).NumberReadings > 0 && _download_offset < _session.NumberSavedReadings)
            {
                LogProgress lp = new LogProgress();
                lp.Failed = false;
                lp.Finished = false;
                lp.LogData = _log;
                _logobserver.OnNext(lp);

                RequestNextBlock(m);
                return;
            }
            else
            {
                // Events are fetched only when the session reports some and summary page 0 said
                // they are available. _download_offset is set back to 0 because it now counts
                // events.
                if ((_session as SST4SessionData).NumberOfEvents > 0 && (_session as SST4SessionData).EventsAvailable)
                {
                    Log.Debug("Downloading events for " + _session.Session.ToString());
                    _download_offset = 0;
                    RequestNextEventBlock(m);
                }
                else
                {
                    // EventsDownloaded is false only when events exist but could not be fetched; a
                    // session with no events counts as fully downloaded.
                    if ((_session as SST4SessionData).NumberOfEvents > 0)
                    {
                        Log.Error("Events not available for " + _session.Session.ToString());
                        (_session as SST4SessionData).EventsDownloaded = false;
                        _log.Session.EventsDownloaded = false;
                    }
                    else
                    {
                        Log.Debug("No events for " + _session.Session.ToString());
                        _log.Session.EventsDownloaded = true;
                        (_session as SST4SessionData).EventsDownloaded = true;
                    }

                    FinishDownload(m);
                }
            }
        }


        /// <summary>
        /// Sends a final progress item with Finished set and Failed set to the opposite of save.
        /// The log is saved only when save is true, under the device's SettingName and the snapshot
        /// serial number passed through ValidatePathString with "Invalid". The next session is then
        /// started on the same message m; after the last session the observer completes.
        /// </summary>
        void FinishDownload(ICommsMessage m, bool save = true)
        {
            Log.Debug("All data downloaded - result " + save.ToString());

            // emit one last item in the stream 
            LogProgress lp = new LogProgress();
            lp.Failed = !save;
            lp.Finished = true;
            lp.LogData = _log;
            _logobserver.OnNext(lp);

            if (save)
            {
                _log.Save( _device.SettingName, _snapshot0.SerialNumber.Setting.ValidatePathString("Invalid"));
            }

            _session_index++;

            if (_session_index < _sessions.Count)
            {
                StartSessionDownload(_sessions[_session_index], m);
            }
            else
            {
                _logobserver.OnCompleted();
            }
        }




        /// <summary>
        /// Subscribing queues the session count request; nothing is sent before that.
        /// </summary>
        public IObservable<ISessionProgress> ExtractSessions(ICommsMessage basemessage, UpgradeMethods method)
        {
            return Observable.Create<ISessionProgress>(ob =>
            {
                _observer = ob;
                _abort = false;
                var count = new SST4NrSessions();
                count.MessageResponse += Count_MessageResponse;
                basemessage.FollowUpMessages.Add(count);

                return Disposable.Create(() =>
                {
                    _abort = true;
                    Log.Debug("Subscriber unsubscribed");
                });
            });
        }

        void Count_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= Count_MessageResponse;

            _first_session = 0;
            // Sessions are numbered 0 to count minus 1. A count of 0 fetches none; the list is
            // simply completed.
            _last_session = (m as SST4NrSessions).NumberOfSessions;
            if (_last_session == 0)
            {
                _observer.OnCompleted();
                return;
            }

            FetchSession(_first_session, m);
        }

        /// <summary>
        /// Only summary page 0 is asked for when listing; its reply goes to
        /// Summary_MessageResponse.
        /// </summary>
        void FetchSession(int session, ICommsMessage m)
        {
            Log.Debug("Requesting session summary " + session.ToString() + " page 0");

            SST4SessionData summarypage = new SST4SessionData();
            summarypage.Session = (ushort)session;
            summarypage.Sending = true;
            summarypage.Page = 0;

            summarypage.MessageResponse += Summary_MessageResponse;

            m.FollowUpMessages.Add(summarypage);
        }

        /// <summary>
        /// The reply message itself is reported as the ILogSession. Follow-ups are cleared so the
        /// next summary is the only one queued. With a count of 3, sessions 0, 1 and 2 are
        /// reported, then the observer completes because 3 is not below 3.
        /// </summary>
        void Summary_MessageResponse(ICommsMessage m)
        {
            var session = (m as SST4SessionData).Session;
            var page = (m as SST4SessionData).Page;

            Log.Debug("Got session summary " + session.ToString() + " page " + page.ToString());

            m.MessageResponse -= Summary_MessageResponse;
            m.FollowUpMessages.Clear();

            var sp = new SessionProgress();
            sp.Finished = false;
            sp.LogSession = (m as SST4SessionData) as ILogSession;
            _observer.OnNext(sp);

            session++;

            if (!_abort && session < _last_session)
            {
                FetchSession(session, m);
            }
            else
            {
                _observer.OnCompleted();
            }
        }

        /// <summary>
        /// Sets the same flag that disposing a subscription sets.
        /// </summary>
        public void Stop()
        {
            _abort = true;
        }

        /// <summary>
        /// Sends a single ClearLog; the reply handler only removes itself and logs, so the caller
        /// gets no result.
        /// </summary>
        public void DeleteAllLogs(IDevice device, ICommsMessage basemessage)
        {
            var clear_logs = new ClearLog();
            clear_logs.MessageResponse += Del_MessageResponse;

            basemessage.FollowUpMessages.Clear();
            basemessage.FollowUpMessages.Add(clear_logs);
        }

        void Del_MessageResponse(ICommsMessage m)
        {
            Log.Debug("LogExtractor confirmed all deleted");
            m.MessageResponse -= Del_MessageResponse;
        }

        // Not available over a communicator (no BLE), and single sessions cannot be deleted.
        public IObservable<ISessionProgress> ExtractSessions(IDeviceCommunicator communicator, UpgradeMethods method)
        {
            throw new NotSupportedException();
        }

        public IObservable<ILogProgress> ExtractLogSession(IDevice device, IDeviceCommunicator communicator, UpgradeMethods method, ILogSession session)
        {
            throw new NotSupportedException();
        }

        public void DeleteSession(IDevice device, IDeviceCommunicator communicator, ILogSession session)
        {
            throw new NotSupportedException();
        }

        public void DeleteSession(IDevice device, ICommsMessage basemessage, ILogSession session)
        {
            throw new NotSupportedException();
        }

        public void DeleteAllLogs(IDevice device, IDeviceCommunicator communicator)
        {
            throw new NotSupportedException();
        }
    }
    public class SessionProgress : ISessionProgress
    {
        public ILogSession LogSession
        {
            get;set;
        }

        public bool Finished { get; set; }
    }

    public class LogProgress : ILogProgress
    {
        public ILogData LogData
        {
            get;set;
        }

        public bool Finished
        {
            get;set;
        }

        public bool Failed
        {
            get;set;
        }
    }

    /// <summary>
    /// Describes the 9 log channels the readings carry: 0 to 3 are sensors, 4 is temperature, 5 and
    /// 6 are the STEL and TWA of sensor 2, 7 and 8 are the STEL and TWA of sensor 3.
    /// </summary>
    public class LogHeader : ILogHeaderProvider
    {
        IDevice _device;
        SST4SessionData _session;
        /// <summary>
        /// Keeps references only; every property reads the device or session at the moment it is
        /// asked.
        /// </summary>
        public LogHeader(IDevice device, SST4SessionData session)
        {
            _device = device;
            _session = session;
        }

        public int NumberChannels
        {
            get
            {
                return 9;
            }
        }

        public double Interval
        {
            get
            {
                return _session.Interval;
            }
        }

        public DateTime StartDate
        {
            get
            {
                return _session.StartDate;
            }
        }

        public string DeviceName
        {
            get
            {
                return _device.Name;
            }
        }

        public string UserID
        {
            get
            {
                return _session.UserID;
            }
        }

        public string SerialNumber
        {
            get
            {
                return _device.SerialNumber;
            }
        }

        /// <summary>
        /// Null when the session does not implement IAlarmConfig, as the cast uses as.
        /// </summary>
        public IAlarmConfig Alarms
        {
            get
            {
                return _session as IAlarmConfig;
            }
        }

        /// <summary>
        /// Channels 0 to 3 find the session's config with that SensorNumber, then the sensor
        /// definition whose ID matches its SensorType; gas sensors get the gas name added on a
        /// second line. Channels 5 to 8 reuse the header of sensor 2 or 3 and add STEL or TWA, so
        /// channel 8 becomes the label of channel 3 followed by " TWA". Channel 9 gives the Status
        /// label, any other channel empty strings, and true is returned in every case.
        /// </summary>
        public bool GetChannelHeader(int channel, out string label, out string units)
        {
            if (channel < 4)
            {
                var config = _session.SensorConfig.FirstOrDefault(f => f.SensorNumber == channel);
                var ss = SensorDefinitions.Sensors.FirstOrDefault(f => f.ID == (long)config.SensorType);
                if (ss != null)
                {
                    label = ss.Label;
                    if (ss is IGasSensorDefinition)
                    {
                        label += Environment.NewLine + "("+ config.GasName + ")";
                    }
                    units =ss.Units;
                }
                else
                {
                    label = "";
                    units = "";
                }
            }
            else if (channel == 4)
            {
                label = AppResources.AbbreviatedTemperature;
                units = "°C";
            }
            else if (channel < 7)
            {
                GetChannelHeader(2, out label, out units);
                if (channel == 5)
                {
                    label += " STEL";
                }
                else
                {
                    label += " TWA";
                }
            }
            else if (channel < 9)
            {
                GetChannelHeader(3, out label, out units);
                if (channel == 7)
                {
                    label += " STEL";
                }
                else
                {
                    label += " TWA";
                }
            }
            else if(channel == 9)
            {
                label = AppResources.Status;
                units = "";
            }
            else
            {
                label = "";
                units = "";
            }

            return true;
        }
    }
}
