/*
 * Represents the device's error frame, command 0xFF, whose two data bytes are an error code and an
 * information byte. CheckLength tightens the base rule so that only 6-byte frames are accepted.
 * ProcessResponse runs the base payload extraction, then turns codes 1 to 10 into localized
 * Message text and Detail text. Any other code gets a generic unknown-error message that shows
 * both bytes in hex. CommsMessage calls this decoding only when the incoming frame really is an
 * error frame.
 */
using Language.ResX;

namespace CommonComms
{
	public class CommsMessageError : CommsMessage
	{
		public CommsMessageError()
		{
			Command = MSG_ERROR;
			// The 2-byte buffer lets Error and Information be set before any reply arrives. A
			// received reply then replaces it with the received payload.
			Data = new byte[2];
		}

		public int Error
		{
			get
			{
				return Data[0];
			}
			set
			{
				Data[0] = (byte)value;
			}
		}

		public int Information
		{
			get
			{
				return Data[1];
			}
			set
			{
				Data[1] = (byte)value;
			}
		}

		public string Message { get; set; }

		public string Detail { get; set; }

		public override bool CheckLength()
		{
			if (!base.CheckLength())
				return false;
			// 6 bytes means 4 framing bytes plus exactly 2 data bytes. Any other size is a length
			// failure before decoding is attempted.
			if (_rawData.Length != 6)
				return false;
			return true;
		}

		public override bool ProcessResponse()
		{
			if (base.ProcessResponse())
			{
				// Both bytes must be present before Error and Information are read. Frames
				// accepted by CheckLength always have a Length of 2.
				if (Length > 1)
				{
					Message = "Error code" + Error;
					switch (Error)
					{
					case 1:
						Message = string.Format(AppResources.UnrecognisedCommand, "0x" + Information.ToString("X2"));
						Detail = "";
						break;
					case 2:
						Message = string.Format(AppResources.CSUMFail, "0x" + Information.ToString("X2"));
						Detail = "";
						break;
					case 3:
						Message = string.Format(AppResources.Timeout, "0x" + Information.ToString("X2"));
						Detail = "";
						break;
					case 4:
						// Unlike the other cases, the information byte here is shown as a plain
						// number rather than as hex.
						Message = string.Format(AppResources.InvalidLength, Information);
						Detail = "";
						break;
					case 5:
            Message = AppResources.InvalidPIN;
            Detail = string.Format(AppResources.Command, "0x" + Information.ToString("X2"));
						break;
					case 6:
            Message = AppResources.UpgradeCRCFailed;
            Detail = string.Format(AppResources.Command, "0x" + Information.ToString("X2"));
						break;
          case 7:
            Message = AppResources.ADCFault;
            Detail = string.Format(AppResources.Command, "0x" + Information.ToString("X2"));
            break;
          case 8:
            Message = AppResources.PreConditionFault;
            Detail = string.Format(AppResources.Command, "0x" + Information.ToString("X2"));
            break;
          case 9:
            Message = AppResources.DataFormatIncorrect;
            Detail = string.Format(AppResources.Command, "0x" + Information.ToString("X2"));
            break;
          case 10:
            Message = AppResources.DeviceFault;
            Detail = string.Format(AppResources.Command, "0x" + Information.ToString("X2"));
            break;
          // Codes 0 and above 10 fall here. Both bytes are shown in hex, so an unknown code can
          // still be traced.
          default:
						Message = string.Format(AppResources.UnknownError, "0x" + Error.ToString("X2"));
						Detail = AppResources.Detail + " 0x" + Information.ToString("X2");
						break;
					}
				}
				else
				{
					Message = "Invalid Error message";
				}
				return true;
			}
			return false;
		}
	}
}
