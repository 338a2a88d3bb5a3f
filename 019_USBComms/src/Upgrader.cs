/*
 * Runs a firmware upgrade over the USB link as a chain of message-response callbacks.
 * PrepareUpgrade must run first: it splits the firmware file into 128-byte UpgradeData blocks.
 * StartUpgrade then hooks timeouts and error messages, reads the serial number, and asks the user
 * to switch to boot mode. Next it sends StartUpgrade to obtain a CRC seed and sends blocks one at
 * a time, checking each echoed CRC against a running CRC. Finally it sends EndUpgrade with a
 * secret derived from the final CRC and the serial number. Every terminal path reports through the
 * progress listener and calls FinishUpgrade.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Buffers.Binary;
using System.Timers;

using CommonComms;
using ComplianceData;
using ComplianceDebug;
using ComplianceInterfaces;
using UIBits.Controls;
using Xamarin.Forms;

using USBComms.Comms;
using Language.ResX;

namespace USBComms
{
    public class Upgrader : ComplianceInterfaces.IDeviceUpgrader
    {
        // Working variables
        private bool _abort = false;
        /// <summary>
        /// Index of the block whose response is awaited. Reaching _upgrade_data.Count means every
        /// block has been accepted.
        /// </summary>
        private int _index = 0;
        private List<UpgradeData> _upgrade_data;
        private IUpgradeInfo _info;
        private IUpgradeProgressListener _progress;
        private SerialNumber _serial_number;
        /// <summary>
        /// Seed returned by the StartUpgrade reply. Zero is treated as a failed start.
        /// </summary>
        private ushort _CRCSeed = 0;
        /// <summary>
        /// Running CRC over every block queued so far, starting from _CRCSeed. Each block reply
        /// must echo exactly this value.
        /// </summary>
        private ushort _CRC = 0;
        public Upgrader()
        {
        }

        // Not available on this interface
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
                return false;
            }
        }

        /// <summary>
        /// Only sets a flag. The flag is checked when the next block reply arrives, so the block in
        /// flight still completes. After the last block is accepted, the flag is no longer
        /// consulted.
        /// </summary>
        public void AbortUpgrade()
        {
            _abort = true;

        }

        // Not to be used for USB
        public bool NFCClosed(ICommsMessage failMessage, out string response)
        {
            response = "";
            return false;
        }
        public List<ICommsMessage> PrepareNFCMessages()
        {
            return new List<ICommsMessage>();
        }

        // Called just after loading Enforcer's firmware
        public void PrepareUpgrade(IUpgradeInfo info, ComplianceInterfaces.UpgradeMethods method, IUpgradeProgressListener progress, IDeviceCommunicator communicator)
        {
            // Only info.FirmwarePath is used. If the file cannot be opened, the FileStream
            // exception propagates to the caller.
            ProcessFile(info.FirmwarePath);
        }
        private void ProcessFile(string path)
        {
            // Blocks take whatever Read returns, and addresses advance by that count. For example,
            // a 300-byte file gives blocks of 128, 128 and 44 bytes at 0x10000, 0x10080 and
            // 0x10100.
            UInt32 flash_address = 0x00010000; // 64k
            _upgrade_data = new List<UpgradeData>();

            using (FileStream instream = new FileStream(path, FileMode.Open))
            {
                byte[] line = new byte[128];
                int count = instream.Read(line, 0, 128);
                while (count > 0)
                {
                    UpgradeData d = new UpgradeData();
                    d.Address = flash_address;
                    d.ImageData = new byte[count];
                    d.Sending = true;
                    Array.Copy(line, d.ImageData, count);
                    _upgrade_data.Add(d);
                    flash_address += (uint)count;
                    line = new byte[128];
                    count = instream.Read(line, 0, 128);
                }
            }
        }

        private void FinishUpgrade()
        {
            PingEnforcer.Instance.Start();
            Communicator.Instance.MessageTimeout -= Instance_MessageTimeout;
            Communicator.Instance.IncomingMessage -= Instance_IncomingMessage;
        }


        /// <summary>
        /// Only MSG_ERROR messages act here: any one ends the upgrade. The error text comes from
        /// CommsMessageError.Message if available, otherwise from ErrorCode. Codes 1–3 show
        /// ErrorInfo in hex, code 4 shows it in decimal, and unknown codes show the code itself in
        /// hex.
        /// </summary>
        private void Instance_IncomingMessage(ICommsMessage m)
        {
            if ((m as CommsMessage).Command == CommandNumber.MSG_ERROR)
            {
                FinishUpgrade();
                string text;
                if (m is CommsMessageError)
                    text = (m as CommsMessageError).Message;
                else
                    switch ((m as CommsMessage).ErrorCode)
                    {
                        case 1:
                            text = string.Format(AppResources.UnrecognisedCommand, "0x" + (m as CommsMessage).ErrorInfo.ToString("X2"));
                            break;
                        case 2:
                            text = string.Format(AppResources.CSUMFail, "0x" + (m as CommsMessage).ErrorInfo.ToString("X2"));
                            break;
                        case 3:
                            text = string.Format(AppResources.Timeout, "0x" + (m as CommsMessage).ErrorInfo.ToString("X2"));
                            break;
                        case 4:
                            text = string.Format(AppResources.InvalidLength, (m as CommsMessage).ErrorInfo);
                            break;
                        case 5:
                            text = AppResources.InvalidPIN;
                            break;
                        case 6:
                            text = AppResources.UpgradeCRCFailed;
                            break;
                        default:
                            text = string.Format(AppResources.UnknownError, "0x" + (m as CommsMessage).ErrorCode.ToString("X2"));
                            break;
                    }

                _progress.Progress(new UpgradeProgress { Stage = text, HasFailed = true, IsFinished = true });
                return;

            }
        }

        // Called after loading Enforcer's firmware
        public void StartUpgrade(IUpgradeInfo info, UpgradeMethods method, IUpgradeProgressListener progress, IDeviceCommunicator communicator)
        {

            // Abort is cleared for each new run. With no prepared blocks, failure is reported
            // without subscribing to any events.
            _info = info;
            _progress = progress;
            _abort = false;

            if (_upgrade_data == null || _upgrade_data.Count == 0)
            {
                _progress.Progress(new UpgradeProgress { Stage = "No upgrade data", HasFailed = true, IsFinished = true });
                return;
            }
            // Handlers are attached before the first message is queued so that its timeout or
            // error is caught. FinishUpgrade removes them.
            Communicator.Instance.MessageTimeout += Instance_MessageTimeout;
            Communicator.Instance.IncomingMessage += Instance_IncomingMessage;

            DoStartUpgrade();
        }

        /// <summary>
        /// Any message timeout while subscribed ends the whole upgrade as failed.
        /// </summary>
        private void Instance_MessageTimeout(ICommsMessage m)
        {
            FinishUpgrade();
            _progress.Progress(new UpgradeProgress { Stage = "Timeout", HasFailed = true, IsFinished = true });
        }

        private void DoStartUpgrade()
        {
            // Ping and LED traffic are stopped for the duration of the upgrade. FinishUpgrade
            // restarts the ping.
            PingEnforcer.Instance.Stop();
            LEDController.Instance.Stop();
            _index = 0;
            _serial_number = new SerialNumber();
            // The serial number is requested rather than sent. Its RawData is kept to build the
            // end-of-upgrade secret.
            _serial_number.Validate = false;
            _serial_number.Sending = false;
            _serial_number.MessageResponse += Serial_MessageResponse;
            Communicator.Instance.QueueMessage(_serial_number);
        }

        // Step 1
        private void Serial_MessageResponse(ICommsMessage m)
        {
            // Each step's handler detaches itself first, so it runs once per message before the
            // next step is queued.
            m.MessageResponse -= Serial_MessageResponse;
            Log.Debug("Got Enforcer serial number " + _serial_number.ResponseAsString);
            // The dialog runs on the UI thread. The first callback aborts and reports failure, and
            // the second continues to step 2.
            Device.BeginInvokeOnMainThread(() => {
                AlertPopup.ShowAlertYesNo(AppResources.Upgrade, AppResources.SwitchToBootMode, 0, 
                    () => {
                        FinishUpgrade();
                        _progress.Progress(new UpgradeProgress { Stage = AppResources.UpgradeAborted, HasFailed = true, IsFinished = true });
                     },
                    () => {
                        ReallyDoStartUpgrade();
                    });
            });
        }

        // Step 2
        private void ReallyDoStartUpgrade()
        {
            Log.Debug("Queuing start upgrade ");
            StartUpgrade st = new StartUpgrade();
            st.MessageResponse += St_MessageResponse;
            st.Sending = true;
            Communicator.Instance.QueueMessage(st);
        }

        // Step 3
        //get CRC SEED, CRC16 from master-controller when entering bootload mode
        private void St_MessageResponse(ICommsMessage m)
        {
            Log.Debug("Got start upgrade response");
            m.MessageResponse -= St_MessageResponse;
            _CRCSeed = (m as StartUpgrade).CRCSeed;
            Log.Debug("CRCSeed " + _CRCSeed);
            if (_CRCSeed != 0)
            {
                // start ok
                _progress.Progress(new UpgradeProgress
                {
                    Stage = "Sending data ",
                    HasFailed = false,
                    IsFinished = false,
                    Abortable = true,
                    Percent = 0
                }) ;
                Log.Debug("Queuing block " + _index);
                _upgrade_data[_index].MessageResponse += Upgrader_MessageResponse;
                // The first block's CRC is computed from the seed. Later blocks chain from the
                // previous _CRC.
                _CRC = CRC_calc(_CRCSeed, _upgrade_data[_index].ImageData);
                Communicator.Instance.QueueMessage(_upgrade_data[_index]);
            }
            else
            {
                FinishUpgrade();
                _progress.Progress(new UpgradeProgress { Stage = "Failed to start", HasFailed = true, IsFinished = true });
            }
        }

        // Step 4
        private void Upgrader_MessageResponse(ICommsMessage m)
        {
            Log.Debug("Got upgrade data response");
            m.MessageResponse -= Upgrader_MessageResponse;
            if (_abort)
            {
                FinishUpgrade();
                _progress.Progress(new UpgradeProgress { Stage = "Upgrade aborted", Abortable = false, HasFailed = true, IsFinished = true });
            }
            else
            {
				ushort crc = (m as UpgradeData).CRC;
				// The device echoes the CRC it computed. A match advances to the next block.
				if (crc == _CRC)
                {
                    _index++;
                    if (_index == _upgrade_data.Count)
                    {
                        //Your controller will then send the CRC16 that you want to
                        //compare the PIC flash image CRC with.
                        _progress.Progress(new UpgradeProgress
                        {
                            Stage = "Sending end data ",
                            HasFailed = false,
                            IsFinished = false,
                            Abortable = false,
                            Percent = 1
                        });

                        EndUpgrade e = new EndUpgrade();
                        Log.Debug("Queuing end upgrade CRC before" + _CRC);
                        // The secret continues the image CRC over MaxLength bytes of the serial
                        // number's RawData, starting at offset 3.
                        byte[] sn = new byte[_serial_number.MaxLength];
                        Array.Copy(_serial_number.RawData, 3, sn, 0, sn.Length);
                        Log.Debug("Queuing end upgrade serial number" + BitConverter.ToString(sn));
                        e.Secret = CRC_calc(_CRC, sn);
                        Log.Debug("Queuing end upgrade with secret");
                        e.Sending = true;
                        e.MessageResponse += End_MessageResponse;
                        Communicator.Instance.QueueMessage(e);
                    }
                    else
                    {
                        // continue
                        _progress.Progress(new UpgradeProgress
                        {
                            Stage = "Sending data ",
                            HasFailed = false,
                            IsFinished = false,
                            Abortable = true,
                            Percent = (double)_index / (double)_upgrade_data.Count
                        });
                        _upgrade_data[_index].MessageResponse += Upgrader_MessageResponse;
                        _CRC = CRC_calc(_CRC, _upgrade_data[_index].ImageData);
                        Log.Debug("Queuing block " + _index + " with CRC " + _CRC);
                        Communicator.Instance.QueueMessage(_upgrade_data[_index]);
                    }
                }
                else
                {
                    // A mismatch stops the upgrade at the failing block with no retry.
                    Log.Debug("CRC mismatch rx:" + crc + " expected: " + _CRC + " in block " + _index);
                    FinishUpgrade();
                    _progress.Progress(new UpgradeProgress { Stage = "Failed to send block " + _index, HasFailed = true, IsFinished = true });

                }
            }
        }


        // Step 5
        private void End_MessageResponse(ICommsMessage m)
        {
            Log.Debug("Got upgrade end response");
            m.MessageResponse -= End_MessageResponse;
            // On OK, the user is asked to switch to run mode. The reported firmware is compared
            // with info.FirmwareVersion only after the alert is dismissed, and FinishUpgrade then
            // runs.
            if ((m as EndUpgrade).OK)
            {
                Device.BeginInvokeOnMainThread(() => {
                    AlertPopup.ShowAlertOK(AppResources.Upgrade, AppResources.SwitchToRunMode, () => {
                        if (_info.FirmwareVersion.Equals((m as EndUpgrade).Firmware))
                        {
                            _progress.Progress(new UpgradeProgress
                            {
                                Stage = string.Format("Upgrade to V{0} complete", (m as EndUpgrade).Firmware),
                                HasFailed = false,
                                IsFinished = true
                            });
                        }
                        else
                        {
                            _progress.Progress(new UpgradeProgress
                            {
                                Stage = string.Format("Failed to Upgrade, Firmware still at V{0}", (m as EndUpgrade).Firmware),
                                HasFailed = true,
                                IsFinished = true
                            });
                        }
                        FinishUpgrade();
                    });
                });
            }
            else
            {
                _progress.Progress(new UpgradeProgress { Stage = "Failed to end upgrade ", HasFailed = true, IsFinished = true });
                FinishUpgrade();
            }

        }


        /// <summary>
        /// A byte-wise shift/XOR form of CRC-16 with polynomial 0x1021 (CCITT). Each step depends
        /// only on the running value and the next byte, so chaining calls block by block gives the
        /// same result as one call over the concatenated bytes. Empty data returns the seed
        /// unchanged.
        /// </summary>
        private UInt16 CRC_calc(UInt16 crc16, byte[] data)
        {
            for (int i = 0; i < data.Length; i++)
            {
                crc16 = (UInt16)((crc16 >> 8) | (crc16 << 8));
                crc16 ^= data[i];
                crc16 ^= (UInt16)((crc16 & 0xFF) >> 4);
                crc16 ^= (UInt16)(crc16 << 12);
                crc16 ^= (UInt16)((crc16 & 0xff) << 5);

            }            
            return crc16;
        }
    }
}
