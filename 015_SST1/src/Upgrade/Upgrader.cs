/*
 * Drives a firmware upgrade as an NFC session whose message chain grows while it runs.
 * PrepareUpgrade parses the firmware file into a StartUpgrade message ahead of time. StartUpgrade
 * resets state and asks the listener to begin NFC, and PrepareNFCMessages supplies the first
 * Snapshot0 scan. Each response handler checks the device and then appends the next messages as
 * follow-ups: a versions query after a matching device type, then start, every data block and
 * finish after a matching PCB. The shared counters give the progress fraction and let NFCClosed
 * tell a complete session from a mismatch or an interrupted one.
 */
using System;
using System.Collections.Generic;
using ComplianceInterfaces;
using CommonComms;
using ComplianceDebug;

namespace SST1.Upgrade
{
    public class Upgrader : IDeviceUpgrader
    {
        private bool _abort=false;

        private IUpgradeInfo _info;
        private IUpgradeProgressListener _progress;
        private IDeviceCommunicator _communicator;

        /// <summary>
        /// Each handled reply raises _count_responses and each queued message raises
        /// _expected_responses, so the two are equal only when every queued message has had its
        /// reply.
        /// </summary>
        private int _count_responses;
        private int _expected_responses;

        List<ICommsMessage> _received;

        string _response;

        /// <summary>
        /// Set when the scanned device type or PCB does not match the upgrade. NFCClosed checks it
        /// before anything else.
        /// </summary>
        bool _wrong_device = false;

        /// <summary>
        /// Upgrades are offered only through the dock, never over BLE.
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

        public void AbortUpgrade()
        {
            _abort = true;
        }

        SST1.Comms.StartUpgrade start;

        /// <summary>
        /// Must run before the scan reaches QueueUpgradeStart, which queues the StartUpgrade stored
        /// in start here.
        /// </summary>
        public void PrepareUpgrade(IUpgradeInfo info, UpgradeMethods method, IUpgradeProgressListener progress, IDeviceCommunicator communicator)
        {
            _abort = false;
            _info = info;
            _progress = progress;
            _communicator = communicator;

            start = ProcessUpgrade();
        }



        public void StartUpgrade(IUpgradeInfo info, UpgradeMethods method, IUpgradeProgressListener progress, IDeviceCommunicator communicator)
        {
            _abort = false;
            _info = info;
            _progress = progress;
            _communicator = communicator;

            DoStartUpgrade();
        }

        private void DoStartUpgrade()
        {
            _wrong_device = false;
            _response = "";
            _progress.StartNFC();
        }

        /// <summary>
        /// Resets the counters for a fresh session. The single Snapshot0 is the only expected reply
        /// until its handler queues more.
        /// </summary>
        public List<ICommsMessage> PrepareNFCMessages()
        {
            List<ICommsMessage> prepared = new List<ICommsMessage>();

            Snapshot0 snapshot_scan = new Snapshot0();
            snapshot_scan.MessageResponse += Snapshot0_MessageResponse;
            prepared.Add(snapshot_scan);

            _expected_responses = 1;


            _count_responses = 0;
            _wrong_device = false;
            _received = new List<ICommsMessage>();

            return prepared;
        }

        private void Snapshot0_MessageResponse(ICommsMessage m)
        {
            _count_responses++;
            // Each handler unsubscribes itself, so a message reused in a later session does not
            // fire it again.
            m.MessageResponse -= Snapshot0_MessageResponse;
            _received.Add(m);
            if (m is Snapshot0)
            {
                Snapshot0 snap = m as Snapshot0;
                Log.Debug("Scanned device " + snap.DeviceType.Device.ToString("X4"));
                Log.Debug("Upgrade for device " + _info.DeviceType.ToString("X4"));

                // Matches on the full device type or, when the upgrade gives only a low byte, on
                // the scanned type's low byte. Upgrade type 0x0012 matches a scanned 0x3412, but
                // 0x1212 needs an exact match.
                if ((snap.DeviceType.Device == _info.DeviceType) || ((_info.DeviceType & 0xFF00) == 0 && ((snap.DeviceType.Device & 0xFF) == _info.DeviceType)))
                {

                    // Correct device, get versions
                    Comms.Versions versions = new Comms.Versions();
                    versions.MessageResponse += Versions_MessageResponse;
                    (m as Snapshot0).FollowUpMessages.Add(versions);
                    // The versions query is queued as a follow-up of the scan and counted as one
                    // more expected reply.
                    _expected_responses++;
                }
                else
                {
                    _wrong_device = true;
                }
            }
        }

        private SST1.Comms.StartUpgrade ProcessUpgrade()
        {
            SST1.Comms.StartUpgrade start = new SST1.Comms.StartUpgrade();

            start.ProcessFile(_info.FirmwarePath,_info.DeviceType);

            return start;
        }

        /// <summary>
        /// Appends start, each upgrade data message and finish, in that order, as follow-ups of the
        /// versions message, counting each one as expected. If anything here throws, the session is
        /// finished as a corrupt upgrade file.
        /// </summary>
        private void QueueUpgradeStart(ICommsMessage m)
        {
            _response = "Correct device";
            try
            {
                start.MessageResponse += Start_MessageResponse;

                start.Sending = true;
                m.FollowUpMessages.Add(start);
                _expected_responses++;


                foreach (ICommsMessage mm in start.UpgradeMessages)
                {
                    mm.MessageResponse += Data_MessageResponse;
                    m.FollowUpMessages.Add(mm);
                    _expected_responses++;
                }

                SST1.Comms.FinishUpgrade finish = new SST1.Comms.FinishUpgrade();
                finish.Sending = true;
                finish.MessageResponse += End_MessageResponse;
                m.FollowUpMessages.Add(finish);
                _expected_responses++;
            }
            catch (Exception e)
            {
                Log.Debug("Error in upgrade file: " + e.Message);
                _response = Language.ResX.AppResources.CorruptUpgradeFile;
                Finish(_response, true);

            }
        }

        private void End_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= End_MessageResponse;
            _count_responses++;

            // The finish reply decides the outcome. A true Result reports completion and a false
            // one reports failure; both are marked finished.
            if ((m as SST1.Comms.FinishUpgrade).Result)
                Finish(Language.ResX.AppResources.UpgradeComplete,false);
            else
                Finish(Language.ResX.AppResources.UpgradeFailed,true);
        }

        private void Data_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= Data_MessageResponse;
            if (m is SST1.Comms.UpgradeData)
            {
                _count_responses++;
                // Percent is a fraction from 0 to 1, not a percentage. With 1 scan, 1 versions, 1
                // start, 10 data and 1 finish queued, the fifth reply reports 5/14, about 0.36.
                _progress.Progress(new UpgradeProgress()
                {
                    Abortable = true,
                    HasFailed = false,
                    IsFinished = false,
                    Percent = ((double)_count_responses) / _expected_responses,
                    Stage = Language.ResX.AppResources.SendingFirmware
                });

            }
        }

        private void Start_MessageResponse(ICommsMessage m)
        {
            _count_responses++;
            _progress.Progress(new UpgradeProgress()
            {
                Abortable = true,
                HasFailed = false,
                IsFinished = false,
                Percent = ((double)_count_responses) / _expected_responses,
                Stage = Language.ResX.AppResources.SendingFirmware
            });
            m.MessageResponse -= Start_MessageResponse;
        }

        private void Versions_MessageResponse(ICommsMessage m)
        {
            _count_responses++;
            m.MessageResponse -= Versions_MessageResponse;
            _received.Add(m);
            if (m is SST1.Comms.Versions)
            {
                SST1.Comms.Versions snap = m as SST1.Comms.Versions;
                int pcb_num = snap.HWVersion;
                Log.Debug("Scanned device PCB: " + pcb_num.ToString("X2"));
                Log.Debug("Upgrade for device PCB: " + _info.PCB);

                // A PCB ending in "*" matches on the first hex digit only, so "1*" accepts
                // hardware version 0x13 ("13"). Otherwise the two-digit uppercase hex string must
                // equal the PCB exactly; 0x0A gives "0A".
                if (_info.PCB.EndsWith("*") && pcb_num.ToString("X2").Substring(0,1) == _info.PCB.Substring(0,1))
                {
                    QueueUpgradeStart(m);
                    return;
                }
                if (pcb_num.ToString("X2").Equals(_info.PCB))
                {
                    QueueUpgradeStart(m);
                    return;
                }
                // Nothing further is queued after a mismatch, and the flag makes NFCClosed report
                // the wrong device.
                _response = "";
                _wrong_device = true;

            }
        }

        /// <summary>
        /// Compares the PCB revision string from a ServiceInformation reply by exact match and, on
        /// a match, queues the upgrade in the same way as the versions handler.
        /// </summary>
        private void Service_info_MessageResponse(ICommsMessage m)
        {
            _count_responses++;
            m.MessageResponse -= Snapshot0_MessageResponse;
            _received.Add(m);
            if (m is ServiceInformation)
            {
                ServiceInformation snap = m as ServiceInformation;
                string pcb_num = snap.PCBRevision;
                Log.Debug("Scanned device PCB: " + pcb_num);
                Log.Debug("Upgrade for device PCB: " + _info.PCB);

                if (pcb_num.Equals(_info.PCB))
                    QueueUpgradeStart(m);
                else
                {
                    _response = "";
                    _wrong_device = true;
                }
            }
        }

        /// <summary>
        /// Every report made here is final: not abortable and marked finished, with fail setting
        /// HasFailed.
        /// </summary>
        void Finish(string message,bool fail, bool disconnect = false)
        {
            _progress.Progress(new UpgradeProgress() { Abortable = false, HasFailed = fail, IsFinished = true, Stage = message, Disconnect = disconnect });
        }

        /// <summary>
        /// Checked in order: a device mismatch, then a failed message, then whether every expected
        /// reply arrived. The wrong-device and incomplete cases return true. A failed message and a
        /// complete session return false, the latter with "SUCCESS" as the response. The finish
        /// reply's handler, not this method, reports the successful outcome.
        /// </summary>
        public bool NFCClosed(ICommsMessage failMessage,out string response)
        {
            if (_wrong_device)
            {
                response = Language.ResX.AppResources.WrongUpgradeDevice;
                Finish(Language.ResX.AppResources.WrongUpgradeDevice, true, false);
                return true;
            }

            if (failMessage != null)
            {
                Finish(Language.ResX.AppResources.UpgradeFailed, true,false);
                response = "";
                return false;
            }
            if (_count_responses >= _expected_responses)
            {
                response = "SUCCESS";
                return false;
            }
            else
            {
                Finish(Language.ResX.AppResources.DeviceCommunicationFailed, true, false);
                response = Language.ResX.AppResources.DeviceCommunicationFailed;
                return true;
            }


        }

    }



}
