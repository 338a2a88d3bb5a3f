/*
 * Upgrades device firmware over NFC by sending the image in 128-byte blocks. PrepareUpgrade loads
 * the file into blocks. StartUpgrade resets per-run state and asks the progress listener to start
 * NFC, and PrepareNFCMessages supplies the first message. Each response handler attaches the next
 * message as a follow-up of the one just answered: device snapshot, start request, data blocks one
 * at a time, then the end request. A running CRC, seeded by the device, is checked against each
 * block reply and finally combined with the serial number for the end message. NFCClosed turns the
 * response counts and flags into the final outcome.
 */
using CommonComms;
using ComplianceData;
using ComplianceDebug;
using ComplianceInterfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive.Linq;
using Language.ResX;
using SST4.Comms;

namespace SST4
{
    public class Upgrader: IDeviceUpgrader
    {
        private IUpgradeInfo _info;
        private IUpgradeProgressListener _progress;
        private IDeviceCommunicator _communicator;
        private bool _abort;
        /// <summary>
        /// Position of the block whose reply is awaited; the failure message also reports it.
        /// </summary>
        private int _index;
        private List<UpgradeData> _upgrade_data;
        /// <summary>
        /// Replies handled against messages queued so far; NFCClosed treats a count that reaches
        /// the expected number as success.
        /// </summary>
        private int _count_responses;
        private int _expected_responses;
        private List<ICommsMessage> _received;
        private string _response;
        /// <summary>
        /// Set when the scanned device type does not match; NFCClosed checks it before anything
        /// else.
        /// </summary>
        private bool _wrong_device;
        private SerialNumber _serial_number;
        /// <summary>
        /// Seed returned by the device in its StartUpgrade reply; zero means the start was refused.
        /// </summary>
        private ushort _CRCSeed;
        /// <summary>
        /// Running CRC over every block queued so far, starting from the seed; each block reply
        /// must echo it.
        /// </summary>
        private ushort _CRC;

        public Upgrader()
        {
        }

        public bool AvailableViaBLE => false;
        public bool AvailableViaDock => true;

        public void AbortUpgrade()
        {
            _abort = true;
        }

        /// <summary>
        /// Must run before StartUpgrade, since only this method builds the block list that
        /// StartUpgrade checks.
        /// </summary>
        public void PrepareUpgrade(IUpgradeInfo info, UpgradeMethods method, IUpgradeProgressListener progress,
                                   IDeviceCommunicator communicator)
        {
            _abort = false;
            _info = info;
            _progress = progress;
            _communicator = communicator;
            ProcessFile(info.FirmwarePath);
        }

        private void ProcessFile(string path)
        {
            // Blocks are addressed contiguously from 0x10000. A 300-byte file gives blocks at
            // 0x10000 (128 bytes), 0x10080 (128) and 0x10100 (44). An empty file gives an empty
            // list, which StartUpgrade reports as no upgrade data.
            uint address = 0x10000;
            _upgrade_data = new List<UpgradeData>();
            using (FileStream s = new FileStream(path, FileMode.Open))
            {
                byte[] buffer = new byte[128];
                int read = s.Read(buffer, 0, 128);
                while (read > 0)
                {
                    UpgradeData d = new UpgradeData();
                    d.Address = address;
                    d.ImageData = new byte[read];
                    d.Sending = true;
                    Array.Copy(buffer, d.ImageData, read);
                    _upgrade_data.Add(d);
                    address += (uint) read;
                    buffer = new byte[128];
                    read = s.Read(buffer, 0, 128);
                }
            }
        }

        private void PreStart()
        {
            // Clears follow-up messages and response handlers left on the blocks by an earlier
            // run, so a reused block is not chained or handled twice.
            foreach (var d in _upgrade_data)
            {
                CommsMessage c = d as CommsMessage;
                c.FollowUpMessages.Clear();
                c.RemoveAllMessageResponseHandlers();
            }
        }

        private void FinishUpgrade()
        {
        }

        public void StartUpgrade(IUpgradeInfo info, UpgradeMethods method, IUpgradeProgressListener progress,
                                 IDeviceCommunicator communicator)
        {
            _abort = false;
            _info = info;
            _progress = progress;
            _communicator = communicator;
            // A null or empty block list ends the run at once as failed and finished, and NFC is
            // not started.
            if (_upgrade_data == null || _upgrade_data.Count == 0)
            {
                _progress.Progress(new UpgradeProgress()
                {
                    Stage = "No upgrade data",
                    HasFailed = true,
                    IsFinished = true
                });
                return;
            }

            PreStart();
            DoStartUpgrade();
        }

        private void Instance_MessageTimeout(ICommsMessage m)
        {
            FinishUpgrade();
            _progress.Progress(new UpgradeProgress()
            {
                Stage = "Timeout",
                HasFailed = true,
                IsFinished = true
            });
        }

        private void DoStartUpgrade()
        {
            _index = 0;
            _wrong_device = false;
            _response = "";
            // Only signals the listener; no message is sent from here. The message chain begins
            // with PrepareNFCMessages.
            _progress.StartNFC();

        }

        /// <summary>
        /// Resets the response bookkeeping for one NFC session and returns a single snapshot
        /// request. One reply is expected until later handlers raise that number.
        /// </summary>
        public List<ICommsMessage> PrepareNFCMessages()
        {
            List<ICommsMessage> messages = new List<ICommsMessage>();
            Snapshot0 snap0 = new Snapshot0();
            snap0.MessageResponse += Snapshot0_MessageResponse;
            messages.Add(snap0);
            _expected_responses = 1;
            _count_responses = 0;
            _wrong_device = false;
            _received = new List<ICommsMessage>();
            return messages;
        }

        private void Snapshot0_MessageResponse(ICommsMessage m)
        {
            _count_responses++;
            // Each handler unsubscribes itself, so a message triggers it only once.
            m.MessageResponse -= Snapshot0_MessageResponse;
            _received.Add(m);
            if (m is Snapshot0)
            {
                Snapshot0 s0 = m as Snapshot0;
                Log.Debug("Scanned device "+s0.DeviceType.Device.ToString("X4"));
                Log.Debug("Upgrade for device "+_info.DeviceType.ToString("X4"));
                // Either the types match exactly, or the expected type has a zero high byte and
                // only the low byte is compared. Expected 0x0012 accepts a scanned 0x3412, while
                // expected 0x3412 accepts only 0x3412.
                if (s0.DeviceType.Device == _info.DeviceType || ((_info.DeviceType&0xFF00)==0 && (s0.DeviceType.Device&0xFF)==_info.DeviceType))
                {
                    _serial_number = s0.SerialNumber;
                    QueueUpgradeStart(m);
                }
                else
                {
                    // No follow-up is queued, so the session ends after the snapshot and NFCClosed
                    // reports the wrong device.
                    _wrong_device = true;
                }
            }
        }

        private void QueueUpgradeStart(ICommsMessage m)
        {
            _response = "Correct device";
            try
            {
                StartUpgrade start = new StartUpgrade();
                start.MessageResponse += Start_MessageResponse;
                start.Sending = true;
                // Attached to the answered snapshot. The expected count rises so that NFCClosed
                // also waits for this reply.
                m.FollowUpMessages.Add(start);
                _expected_responses++;
            }catch(Exception e)
            {
                Log.Debug("Error in upgrade file: " + e.Message);
                _response = AppResources.CorruptUpgradeFile;
                Finish(_response, false,false);
            }
        }

        private void Start_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= Start_MessageResponse;
            _count_responses++;
            StartUpgrade reply = m as StartUpgrade;
            _CRCSeed = reply.CRCSeed;
            Log.Debug("CRCSeed " + _CRCSeed.ToString());
            // A zero seed is treated as the device refusing the upgrade.
            if (_CRCSeed != 0)
            {
                _index = 0;
                _progress.Progress(new UpgradeProgress()
                {
                    Stage = "Sending data ",
                    HasFailed = false,
                    IsFinished = false,
                    Abortable = true,
                    Percent = _index*100.0/_upgrade_data.Count
                });
                Log.Debug("Queuing block " + _index.ToString());
                _upgrade_data[_index].MessageResponse += Upgrader_MessageResponse;
                // The first block's CRC is seeded with the device value, and later blocks chain
                // from this result.
                _CRC = CRC_calc(_CRCSeed, _upgrade_data[_index].ImageData);
                // Clearing first leaves the first block as the only follow-up of the start reply.
                m.FollowUpMessages.Clear();
                m.FollowUpMessages.Add(_upgrade_data[_index]);
                _expected_responses++;
            }
            else
            {
                FinishUpgrade();
                _progress.Progress(new UpgradeProgress()
                {
                    Stage = "Failed to start",
                    HasFailed = true,
                    IsFinished = true
                });

            }
        }

        private void Finish(string message, bool fail, bool disconnect=false)
        {
            _progress.Progress(new UpgradeProgress()
            {
                Abortable = false,
                HasFailed = fail,
                IsFinished = true,
                Disconnect = disconnect,
                Stage = message
            });
        }

        private void Upgrader_MessageResponse(ICommsMessage m)
        {
            Log.Debug("Got upgrade data response " + (m as UpgradeData).Address.ToString());
            m.MessageResponse -= Upgrader_MessageResponse;
            _count_responses++;
            // Abort is checked only when a block reply arrives. No further block is queued, so the
            // exchange stops after this reply.
            if (_abort)
            {
                FinishUpgrade();
                _progress.Progress(new UpgradeProgress()
                {
                    Stage = "Upgrade aborted",
                    Abortable = false,
                    HasFailed = true,
                    IsFinished = true
                });
                return;
            }

            UpgradeData reply = m as UpgradeData;
            ushort rx_CRC = reply.CRC;
            // The device echoes the running CRC, and a match confirms that every block so far was
            // received as sent.
            if (rx_CRC == _CRC)
            {
                _index++;
                if (_index == _upgrade_data.Count)
                {
                    _progress.Progress(new UpgradeProgress()
                    {
                        Stage = "Sending end data ",
                        HasFailed = false,
                        IsFinished = false,
                        Abortable = false,
                        Percent = 1.0
                    });
                    EndUpgrade end_send = new EndUpgrade();
                    Log.Debug("Queuing end upgrade CRC before" + _CRC.ToString());
                    // The serial number is zero-padded to MaxLength and run through the CRC after
                    // the final data CRC. With three blocks: c0 = CRC(seed, b0), c1 = CRC(c0, b1),
                    // c2 = CRC(c1, b2), and the secret is CRC(c2, padded serial). If Data is
                    // longer than MaxLength, Array.Copy throws.
                    byte[] serial = new byte[_serial_number.MaxLength];
                    Array.Copy(_serial_number.Data, serial, _serial_number.Data.Length);
                    Log.Debug("Queuing end upgrade serial number" + BitConverter.ToString(serial));
                    end_send.Secret = CRC_calc(_CRC, serial);
                    Log.Debug("Queuing end upgrade with secret");
                    end_send.Sending = true;
                    end_send.MessageResponse += End_MessageResponse;
                    m.FollowUpMessages.Add(end_send);
                    _expected_responses++;
                    return;
                }

                {
                    _progress.Progress(new UpgradeProgress()
                    {
                        Stage = "Sending data ",
                        HasFailed = false,
                        IsFinished = false,
                        Abortable = true,
                        Percent = _index*1.0/_upgrade_data.Count
                    });
                    _upgrade_data[_index].MessageResponse += Upgrader_MessageResponse;
                    // Chains from the previous block's CRC, so blocks must be sent strictly in
                    // order.
                    _CRC = CRC_calc(_CRC, _upgrade_data[_index].ImageData);
                    Log.Debug("Queuing block " + _index.ToString() + " with CRC " + _CRC.ToString() +
                                       " for address " + _upgrade_data[_index].Address.ToString());
                    // Replaces rather than appends, so each reply carries exactly one next block.
                    m.FollowUpMessages.Clear();
                    m.FollowUpMessages.Add(_upgrade_data[_index]);
                    Log.Debug("Followup count:" + m.FollowUpMessages.Count);
                    _expected_responses++;
                }
            }
            else
            {
                Log.Debug("CRC mismatch rx:" + rx_CRC + " expected: " + _CRC + " in block " + _index);
                FinishUpgrade();
                _progress.Progress(new UpgradeProgress()
                {
                    Stage = "Failed to send block " + _index.ToString(),
                    HasFailed = true,
                    IsFinished = true
                });
            }
        }

        private void End_MessageResponse(ICommsMessage m)
        {
            Log.Debug("Got upgrade end response");
            m.MessageResponse -= End_MessageResponse;
            _count_responses++;
            FinishUpgrade();
            EndUpgrade endUpgrade = m as EndUpgrade;
            // Success needs both the device's OK flag and a reported firmware version equal to the
            // expected one.
            if (endUpgrade.OK)
            {
                if (_info.FirmwareVersion.Equals(endUpgrade.Firmware))
                    _progress.Progress(new UpgradeProgress()
                    {
                        Stage = string.Format("Upgrade to V{0} complete",endUpgrade.Firmware),
                        HasFailed = false,
                        IsFinished = true
                    });
                else
                    _progress.Progress(new UpgradeProgress()
                    {
                        Stage = string.Format("Failed to Upgrade, Firmware still at V{0}", endUpgrade.Firmware),
                        HasFailed = true,
                        IsFinished = true
                    });

            }
            else
            {
                _progress.Progress(new UpgradeProgress()
                {
                    Stage = "Failed to end upgrade ",
                    HasFailed = true,
                    IsFinished = true
                });
            }
        }

        /// <summary>
        /// Checks run in order. A wrong device returns true with that message. A failed message
        /// reports failure and returns false. If all expected replies arrived, it returns false
        /// with "SUCCESS" and leaves the final progress to the response handlers. Otherwise it
        /// reports a communication failure and returns true.
        /// </summary>
        public bool NFCClosed(ICommsMessage failMessage, out string response)
        {
            if (_wrong_device)
            {
                response = AppResources.WrongUpgradeDevice;
                Finish(AppResources.WrongUpgradeDevice,true);
                return true;
            }

            if (failMessage != null)
            {
                Finish(AppResources.UpgradeFailed, true);
                response = "";
                return false;
            }
            if (_count_responses >= _expected_responses)
            {
                response = "SUCCESS";
                return false;
            }

            Finish(AppResources.DeviceCommunicationFailed, true);
            response = AppResources.DeviceCommunicationFailed;
            return true;
        }

        //This value can be used as a seed for the next block
        private ushort CRC_calc(ushort crc16, byte[] data)
        {
            for (var i = 0; i < data.Length; i++)
            {
                // For each byte, the two bytes of the state are swapped, the data byte is folded
                // in, and the state is mixed with shifts of 4, 12 and 5. The state carries across
                // bytes, so running two arrays one after the other gives the same result as one
                // run over both together, which the block chaining relies on.
                crc16 = (ushort) ((crc16 >> 8) | (crc16 << 8));
                crc16 ^= (byte) data[i];
                crc16 ^= (ushort) ((crc16 & 0xff) >> 4);
                crc16 ^= (ushort) (crc16 << 12);
                crc16 ^= (ushort) ((crc16 & 0xff) << 5);
            }

            return crc16;
        }
    }

    /// <summary>
    /// Property bag handed to the listener with each progress report. Only Finish sets Disconnect.
    /// </summary>
    public class UpgradeProgress : IUpgradeProgress
    {
        public UpgradeProgress()
        {
        }

        public string Stage { get; set; }
        public bool Abortable { get; set; }
        public double Percent { get; set; }
        public bool IsFinished { get; set; }
        public bool HasFailed { get; set; }
        public bool Disconnect { get; set; }
    }
}
