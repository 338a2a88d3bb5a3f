using System;
using System.Collections.Generic;
using System.Linq;


using ComplianceInterfaces;
using Compliance.ViewModels;
using Xamarin.Forms;
using Xamarin.Essentials;
using Compliance.Data;

using CommonComms;
using CommonDevice;
using USBComms;


using ComplianceData;

using Language.ResX;

using ComplianceLib.Popups;

using UIBits.Controls;
using Compliance.Popups;

namespace ComplianceLib.ViewModels.CalAndBump
{
	/// <summary>
	/// This handles the writing of an abort cal command to the enforcer.
	/// </summary>
	public class AbortCalHelper : INFCConsumer
	{
		private Action _YesAction;
		private NFCHelper NFC;

		/// <summary>
		/// Asks the user if they wish to abort calibration.
		/// NoAction is called when the user chooses no
		/// YedAction is called when the user chooses yes
		/// </summary>
		public void AbortCalibration(Action NoAction, Action YesAction)
		{
			AlertPopup.ShowAlertYesNo(CommonDevice.Globals.CurrentGasTest.IsBump ? AppResources.AbortBump: AppResources.AbortCalibration,
				CommonDevice.Globals.CurrentGasTest.IsBump ? AppResources.AbortBumpConfirm : AppResources.AbortCalibrationConfirm,
				0, () => { NoAction(); }, () =>
				{
					// Kept so NFCClosed can run it after the device answers.
					_YesAction = YesAction;
					if (ComplianceData.Globals.IsEnforcer)
						SendCalAbort();
					else
					{
						CommonDevice.Globals.CurrentGasTest.ResetResults();
						_YesAction();
					}
				});
		}

		/// <summary>
		/// Sends the abort to the enforcer
		/// </summary>
		private void SendCalAbort()
		{
			NFC = new NFCHelper(this);
			NFC.StartNFC();
		}
		public virtual void NDEFMessage(string message) { }
		public bool ReadNDEF { get; set; }
		public bool WriteNDEF { get; set; }
		public string NDEFToWrite { get; set; }
		public bool IgnoreLid { get; set; }

		int _expected_responses = 0;
		int _count_responses = 0;

		/// <summary>
		/// Sends the data objects to the comms chip in the device.
		/// In this case a CalEnd
		/// </summary>
		public List<ICommsMessage> PrepareNFCMessages()
		{
            List<ICommsMessage> commandsToSend = new List<ICommsMessage>();
            // A single CalEnd covers every sensor slot of the current device and carries its bump
            // and factory flags.
            CalControl2 cal_end = CalControl2.CalEndMessage(CommonDevice.Globals.CurrentDevice.SensorSlots.Count, CommonDevice.Globals.CurrentGasTest.IsBump, CommonDevice.Globals.CurrentGasTest.IsFactory);

            cal_end.MessageResponse += Cal_end_MessageResponse;
            commandsToSend.Add(cal_end);

            // Exactly one reply is expected. NFCClosed treats the abort as done only once that
            // reply is counted.
            _expected_responses = 1;

            return commandsToSend;
        }

		/// <summary>
		/// Handles the response to the cal end message.
		/// </summary>
		private void Cal_end_MessageResponse(ICommsMessage m)
		{
			// The handler is removed on the first reply so a repeated reply is not counted twice.
			m.MessageResponse -= Cal_end_MessageResponse;
			_count_responses++;
		}

		/// <summary>
		/// Called when the NFC process finishes.
		/// </summary>
		public void NFCClosed(ICommsMessage failMessage)
		{
			// The results are reset and the caller continues only after the device confirmed the
			// abort. Otherwise an error is shown and nothing is reset.
			if (_count_responses >= _expected_responses)
			{
				CommonDevice.Globals.CurrentGasTest.ResetResults();
				_YesAction();
			}
			else
			{
				if (failMessage != null)
					Popups.NFCFailPopup.Show(failMessage);
				else
					Compliance.Popups.UserAlerts.AlertUserWait(AppResources.DeviceCommunicationFailed);
			}
		}

	}
}
