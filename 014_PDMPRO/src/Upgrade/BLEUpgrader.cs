/*
 * Upgrades a device over Bluetooth as a chain of message callbacks rather than one running method.
 * StartUpgrade hooks the communicator's incoming and timeout events, then reads a battery
 * register; if that passes, a bootloader image is sent before a firmware image when both are
 * present. Each file goes in blocks of at most 128 bytes, and each block is queued only after the
 * previous block's reply; an UpgradeComplete message closes the file. After a bootloader, the
 * device sends command 83 state reports until state 0, which starts the firmware step or ends the
 * upgrade. Finish unhooks the events and sends the final report.
 */
using System;
using System.Collections.Generic;
using CommonComms;
using ComplianceData;
using ComplianceInterfaces;
using ComplianceDebug;
using PDMPRO.Comms;

namespace PDMPRO.Upgrade
{
    public class BLEUpgrader : IDeviceUpgrader
    {
        /// <summary>
        /// Set only while the device works through a sent bootloader, from the UpgradeComplete
        /// reply until its final state report; AbortUpgrade finishes at once inside that window.
        /// </summary>
        bool _upgrading_bootloader;
        /// <summary>
        /// Checked before each block and before the UpgradeComplete message, so an abort takes
        /// effect at the next send and does not cancel one already queued.
        /// </summary>
        bool _abort;
        IUpgradeInfo _info;
        IUpgradeProgressListener _progress;
        IDeviceCommunicator _communicator;
        CommsUpgradeInfo commsUpgradeInfo;
        /// <summary>
        /// The hex image being sent; it is replaced when the firmware step follows the bootloader,
        /// and the offset is reset with it.
        /// </summary>
        IntelHexFile _file;
        /// <summary>
        /// Byte offset of the next block; _send_length holds the size of the block awaiting a
        /// reply, and it is added to the offset only when that reply reports success.
        /// </summary>
        uint _send_offset;
        uint _send_length;
        /// <summary>
        /// Selects the start address check, the stage texts and what follows UpgradeComplete: for a
        /// bootloader, a wait for device reports; for firmware, a finish with Disconnect set.
        /// </summary>
        CommsUpgradeInfo.UpgradeTypes upgradeType;

        public BLEUpgrader()
        {
        }

        public bool AvailableViaBLE => true;

        public bool AvailableViaDock => false;

        public void AbortUpgrade()
        {
            // Outside the bootloader wait, only the flag is set, and the next send acts on it.
            _abort = true;
            if (_upgrading_bootloader)
            {
                Finish(Language.ResX.AppResources.UpgradeAborted, true);
            }
        }

        public List<ICommsMessage> PrepareNFCMessages()
        {
            return new List<ICommsMessage>();
        }


        public bool NFCClosed(ICommsMessage failMessage, out string response)
        {
            response = "";
            return true;
        }

        public void PrepareUpgrade(IUpgradeInfo info, UpgradeMethods method, IUpgradeProgressListener progress, IDeviceCommunicator communicator)
        {
        }

        public void StartUpgrade(IUpgradeInfo info, UpgradeMethods method, IUpgradeProgressListener progress, IDeviceCommunicator communicator)
        {
            _abort = false;
            _upgrading_bootloader = false;
            _info = info;
            _progress = progress;
            _communicator = communicator;
            // Hooked on every start and unhooked only in Finish, so each upgrade must end through
            // Finish or the handlers stay attached.
            _communicator.IncomingMessage += _communicator_IncomingMessage;
            _communicator.MessageTimeout += _communicator_MessageTimeout;
            DoStartUpgrade();
        }

        /// <summary>
        /// Common exit for success, failure and abort; unhooking first stops later device messages
        /// from acting on an upgrade that is over.
        /// </summary>
        private void Finish(string message, bool fail, bool disconnect = false)
        {
            _communicator.IncomingMessage -= _communicator_IncomingMessage;
            _communicator.MessageTimeout -= _communicator_MessageTimeout;
            _progress.Progress(new UpgradeProgress() { Abortable = false, HasFailed = fail, IsFinished = true, Disconnect = disconnect, Stage = message });
        }

        /// <summary>
        /// Any queued message that times out, whether battery read, block or completion, ends the
        /// whole upgrade as failed.
        /// </summary>
        void _communicator_MessageTimeout(ICommsMessage m)
        {
            Log.Error($"Message timeout on {m.GetType().ToString()}");
            Finish(Language.ResX.AppResources.UpgradeFailed, true);
        }

        void _communicator_IncomingMessage(ICommsMessage m)
        {
            if (m is CommsMessage)
            {
                // Only command 83 messages are handled. Data[0] is the device state, and
                // BitConverter reads bytes 1 to 4 as a progress count, so Data needs at least five
                // bytes.
                if ((m as CommsMessage).ResponseCommand == 83)
                {
                    byte state = (m as CommsMessage).Data[0];
                    uint length = BitConverter.ToUInt32((m as CommsMessage).Data, 1);
                    Log.Debug($"Upgrade progress offset {length}");
                    // State 0 ends the device-side work. After a bootloader, when firmware is also
                    // present, it chains straight into the firmware step; otherwise it reports
                    // completion.
                    if (state == 0)
                    {
                        _upgrading_bootloader = false;
                        if (_abort)
                        {
                            Finish(Language.ResX.AppResources.UpgradeAborted, true);
                            return;
                        }
                        if (upgradeType == CommsUpgradeInfo.UpgradeTypes.bootloader)
                        {
                            if (_info.HasFirmware)
                            {
                                StartFirmwareUpgrade();
                                return;
                            }
                        }
                        Finish(Language.ResX.AppResources.UpgradeComplete, false);
                        return;
                    }
                    // States above 100 are failures.
                    if (state > 100)
                    {
                        _upgrading_bootloader = false;
                        Log.Error($"Upgrade failed state {state}");
                        Finish(Language.ResX.AppResources.UpgradeFailed, true);
                        return;
                    }
                    else
                    {
                        // States 1 to 100 are progress: the reported count over the file length,
                        // e.g. 4000 of 16000 gives 0.25.
                        _progress.Progress(new UpgradeProgress() { Abortable = false, HasFailed = false, IsFinished = false, Percent = (double)length / (double)_file.Length, Stage = Language.ResX.AppResources.UpgradingBootloader });
                        return;
                    }
                }
            }
        }

        void DoStartUpgrade()
        {
            // The upgrade itself starts only from the battery reply.
            CheckBatteryLevel();
        }

        void StartUpgrading()
        {
            // Bootloader goes first; firmware then follows from the state 0 report, not from here.
            if (_info.HasBootloader)
            {
                StartBootloaderUpgrade();
                return;
            }
            if (_info.HasFirmware)
            {
                StartFirmwareUpgrade();
                return;
            }
        }

        private void CheckBatteryLevel()
        {
            _progress.Progress(new UpgradeProgress() { Abortable = true, HasFailed = false, IsFinished = false, Stage = Language.ResX.AppResources.CheckingDevice });
            // The reply handler acts only on this register number; a reply for another register
            // starts nothing further.
            BatteryRegister r = new BatteryRegister { Register = 0x17 };
            r.MessageResponse += Reg_MessageResponse;
            _communicator.QueueMessage(r);
        }

        void Reg_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= Reg_MessageResponse;
            if (m is BatteryRegister)
            {
                BatteryRegister response = (m as BatteryRegister);

                if (response.Register == 0x17)
                {
                    Log.Debug($"Battery level {response.Value}");
                    // Values below 50 stop the upgrade before any file is read; 50 itself passes.
                    if (response.Value < 50)
                    {
                        Finish(Language.ResX.AppResources.UpgradeFailedBatteryTooLow, true);
                        return;
                    }
                    else
                    {
                        StartUpgrading();
                    }
                }
            }
        }

        /// <summary>
        /// Loads the image and rewinds the offset; both file steps call this before building
        /// CommsUpgradeInfo from the file.
        /// </summary>
        void StartNewFile(string path)
        {
            _file = new IntelHexFile(path);
            _send_offset = 0;
        }

        void SendUpgradeComplete()
        {
            if (_abort)
            {
                Finish(Language.ResX.AppResources.UpgradeAborted, true);
                return;
            }
            UpgradeComplete uc = new UpgradeComplete();
            uc.MessageResponse += UpgradeComplete_MessageResponse;
            _communicator.QueueMessage(uc);
        }

        void UpgradeComplete_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= UpgradeComplete_MessageResponse;
            if (m is UpgradeComplete)
            {
                UpgradeComplete response = (m as UpgradeComplete);
                Log.Debug($"Upgrade complete status {response.Result}");
                // A non-zero result fails; a reply of another type skips this check and carries
                // on.
                if (response.Result != 0)
                {
                    Finish(Language.ResX.AppResources.UpgradeFailed, true);
                    return;
                }
            }
            if (upgradeType == CommsUpgradeInfo.UpgradeTypes.bootloader)
            {
                // From here the device works on the bootloader by itself; the outcome arrives as
                // command 83 state reports, not as a reply.
                _upgrading_bootloader = true;
                _progress.Progress(new UpgradeProgress() { Abortable = true, HasFailed = false, IsFinished = false, Percent = 0, Stage = Language.ResX.AppResources.UpgradingBootloader });
                return;
            }
            else
            {
                Finish(Language.ResX.AppResources.UpgradeCompleteWaitForReboot, false, true);
            }
        }

        void SendUpgradeBlock()
        {
            if (_abort)
            {
                Finish(Language.ResX.AppResources.UpgradeAborted, true);
                return;
            }
            UpgradeData j = new UpgradeData();
            // Blocks are at most 128 bytes and the last is trimmed to what ReadData returned; e.g.
            // a 300-byte file goes as 128, 128 and 44 bytes at offsets 0, 128 and 256.
            byte[] bytes = new byte[128];
            int length = _file.ReadData(bytes, _send_offset, bytes.Length);
            if (length == 0)
            {
                Log.Debug("No more data to send");
                SendUpgradeComplete();
                return;
            }
            Log.Debug($"Sending {length} at offset {_send_offset}");
            if (length < bytes.Length)
            {
                Array.Resize(ref bytes, length);
            }
            _send_length = (uint)bytes.Length;
            j.FileData = bytes;
            j.Offset = _send_offset;
            j.MessageResponse += U_MessageResponse;
            _communicator.QueueMessage(j);
            // Percent is the share sent before this block, e.g. 256 of 300 gives about 0.85.
            _progress.Progress(new UpgradeProgress() { Abortable = true, HasFailed = false, IsFinished = false, Percent = (double)_send_offset / (double)_file.Length, Stage = (upgradeType == CommsUpgradeInfo.UpgradeTypes.bootloader)? Language.ResX.AppResources.SendingBootloader : Language.ResX.AppResources.SendingFirmware });
        }


        void U_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= U_MessageResponse;
            if (m is UpgradeData)
            {
                UpgradeData response = (m as UpgradeData);
                Log.Debug($"UpgradeData resp {response.Result}");
                if (response.Result == 0)
                {
                    // The offset moves only on success; a 300-byte file reaches 300 after its
                    // 44-byte block, fails the length test and sends UpgradeComplete.
                    _send_offset += _send_length;
                    if (_send_offset < _file.Length)
                    {
                        SendUpgradeBlock();
                        return;
                    }
                    SendUpgradeComplete();
                }
                else
                {
                    Finish(Language.ResX.AppResources.UpgradeFailedFileTransfer, true);
                    return;
                }
            }
        }

        void StartBootloaderUpgrade()
        {
            if (_info.HasBootloader)
            {
                upgradeType = CommsUpgradeInfo.UpgradeTypes.bootloader;
                StartNewFile(_info.BootloaderPath);
                commsUpgradeInfo = new CommsUpgradeInfo(_file, upgradeType, 0);
                // The image's start address must equal the fixed bootloader value, or nothing is
                // sent.
                if (commsUpgradeInfo.UpgradeType == CommsUpgradeInfo.UpgradeTypes.bootloader && commsUpgradeInfo.Address != 0x00026000)
                {
                    Finish(Language.ResX.AppResources.BootloaderFileIsInvalid, true);
                    return;
                }
                // The info message is queued ahead of the first block, without waiting for its
                // reply.
                _communicator.QueueMessage(commsUpgradeInfo);
                SendUpgradeBlock();
            }
        }

        void StartFirmwareUpgrade()
        {
            if (_info.HasFirmware)
            {
                upgradeType = CommsUpgradeInfo.UpgradeTypes.firmware;
                StartNewFile(_info.FirmwarePath);
                commsUpgradeInfo = new CommsUpgradeInfo(_file, upgradeType, 0);
                // Same path as the bootloader step but with the firmware address; it is reached
                // from StartUpgrading or from the device's state 0 report.
                if (commsUpgradeInfo.UpgradeType == CommsUpgradeInfo.UpgradeTypes.firmware && commsUpgradeInfo.Address != 0x0002B000)
                {
                    Finish(Language.ResX.AppResources.FirmwareFileIsInvalid, true);
                    return;
                }
                _communicator.QueueMessage(commsUpgradeInfo);
                SendUpgradeBlock();
            }
        }
    }
}
