/*
 * Provides the framing shared by every device message. An outgoing frame is the byte 2, the
 * command, a one-byte data length, the data, a checksum byte equal to the low 8 bits of the sum of
 * all the bytes before it, and, optionally, a 4-byte PIN. For a reply, SetResponse stores the raw
 * frame and CheckErrorResponse rejects bad lengths, bad checksums and error frames. The virtual
 * ProcessResponse then extracts the payload, which subclasses decode further. The outcome is
 * reported once, through either the MessageResponse event or the MessageFail event. Received
 * frames are checked as exactly length + 4 bytes, so they are expected to carry no PIN.
 */
using System;
using ComplianceInterfaces;
using ComplianceDebug;
using Language.ResX;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace CommonComms
{
	public class CommsMessage : ICommsMessage
	{
        /// <summary>
        /// Holds the last received frame, or the frame rebuilt by RecreateMessage. ErrorCode and
        /// ErrorInfo index into it.
        /// </summary>
        protected byte[] _rawData;

        /// <summary>
        /// Set to 100 on a checksum failure and to 101 on a length failure; otherwise it keeps its
        /// default of 0.
        /// </summary>
        int _ErrorCode;
	 
        #region Command constants
		public const byte NFC_SERIALNUMBER = 0x01;
		public const byte NFC_LOCATION = 0x02;
		public const byte NFC_BLEADDR = 0x05;
		public const byte NFC_PIN = 0x16;
		public const byte NFC_NAME = 0x17;
        public const byte MSB_STARTLIVELOG = 0x26;
        public const byte MSG_CHGCONTROL = 0x2F;
        public const byte MSG_LEDS = 0x30;
        public const byte MSG_PWM = 0x31;
        public const byte MSG_BOOST = 0x32;
        public const byte MSG_O2 = 0x33;
        public const byte MSB_BUTTON = 0x34;
        public const byte MSB_BATTERY = 0x35;
        public const byte MSG_EEPROM_READ = 0x36;
        public const byte MSG_EEPROM_WRITE = 0x37;
        public const byte MSG_CO2 = 0x38;
        public const byte MSG_SENDCO2 = 0x39;
        public const byte MSG_GETBATTREG = 0x3A;
		public const byte MSG_RTC = 0x3B;
        public const byte MSG_VERSION = 0x3C;
        public const byte MSG_LOGCONTROL = 0x3D;
		public const byte MSG_LOGDOWNLOAD = 0x3E;
        public const byte MSG_TEMPERATURES = 0x3F;
        public const byte MSG_LIVELOG = 0x40;
        public const byte MSG_LIVELOG2 = 0x41;
        public const byte MSG_CO2POWER = 0x42;
        public const byte MSG_PWMTEST = 0x43;
        public const byte MSG_ES4 = 0x44;
        public const byte MSG_DATADUMP = 0x45;
        public const byte MSG_LIVELOG3 = 0x46;
        
        public const byte MSG_UPGRADEINFO = 0x50;
		public const byte MSG_UPGRADEDATA = 0x51;
		public const byte MSG_UPGCOMPLETE = 0x52;
		public const byte MSG_UPGPROGRESS = 0x53;

		public const byte MSG_SESSIONS = 0x60;
		public const byte MSG_SESSIONSUMMARY = 0x61;
		public const byte MSG_BOOKKEEPER   = 0x62;
		public const byte MSG_SESSIONDATA = 0x63;
		public const byte MSG_EVENTDATA = 0x64;
		public const byte MSG_USEDDATADUMP = 0x65;
		public const byte MSG_ALLEVENTDATA = 0x67;
        public const byte MSG_EVENTCOUNT = 0x66;
        public const byte MSG_DELETESESSION = 0x68;

        public const byte MSG_STARTBUMP = 0x70;
        public const byte MSG_BUMPDATA = 0x71;
		public const byte MSG_STARTCAL = 0x72;
		public const byte MSG_CALDATA = 0x73;
		public const byte MSG_BUTTONPRESS = 0x74;
        public const byte MSG_FACTORYRESET = 0x80;

        public const byte MSG_ERROR = 0xFF;
        #endregion
         
		public CommsMessage()
		{
            // Messages expect a reply unless a subclass or caller clears this flag.
            AwaitReply = true;
            Data = null;
            FollowUpMessages = new List<ICommsMessage>();
        }
		
		public string SerializeToString()
		{
			// The empty namespace set stops the serializer from adding xmlns attributes.
			// Properties marked XmlIgnore, which covers all the framing fields, are left out of
			// the XML.
			var ns = new XmlSerializerNamespaces(new[] { XmlQualifiedName.Empty }); 
			var xmlSerializer = new XmlSerializer(this.GetType());
			var settings = new XmlWriterSettings();
			settings.Indent = true;
			settings.OmitXmlDeclaration = true;

			using (var stringWriter = new StringWriter())
			{
				using (var xmlWriter = XmlWriter.Create(stringWriter, settings))
				{
					xmlSerializer.Serialize(xmlWriter, this, ns);
					return stringWriter.ToString();
				}
			}
		}

		[XmlIgnore]
		public List<ICommsMessage> FollowUpMessages { get; set; }

		/// <summary>
		/// Uses the Length already set on the object, so that many bytes must exist in data from
		/// offset onward. The result is stored as _rawData, framed as NFC with no PIN.
		/// </summary>
		public void RecreateMessage(byte[] data, int offset = 0)
		{
			Data = new byte[Length];
			Array.Copy(data, offset, Data, 0, Data.Length);
			_rawData = DoGetBytes(CommsChannel.NFC, Data, true);
		}

        public void RecreateMessage(byte[] data, int offset, int length)
        {
            // Length is set first so the copy and the rebuilt frame both use the given size.
            Length = length;
            Data = new byte[Length];
            Array.Copy(data, offset, Data, 0, Data.Length);
            _rawData = DoGetBytes(CommsChannel.NFC, Data, true);
        }

        [XmlIgnore]
        public int Length { get; set; }

        public byte[] RawData
        {
            get { return _rawData; }
        }

        [XmlIgnore]
        public byte Command { get; set; }

        [XmlIgnore]
        public byte ResponseCommand { get; set; }

        [XmlIgnore]
        public byte[] Data { get; set; }

        [XmlIgnore]
        public bool AwaitReply { get; set; }

        public virtual byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            return DoGetBytes(route, Data, no_pin);
        }

        /// <summary>
        /// Example: command 41 with no data and no PIN gives 02 29 00 2B, since 2 + 41 + 0 = 43 =
        /// 0x2B.
        /// </summary>
        public byte[] DoGetBytes(CommsChannel route, byte[] data, bool no_pin = false)
        {
            // When NFC PIN enforcement is off, NFC frames never carry a PIN, whatever the caller
            // passed.
            if ((route == CommsChannel.NFC) && (!Globals.EnforceNFCPin))
            {
                if (!no_pin)
                {
                    Log.Debug("EnforceNFCPin false overrides no_pin");
                }
                no_pin = true;
            }
            UInt32 cs = 0;
            // The frame size is 4 framing bytes, plus 4 for the PIN when one is sent, plus the
            // payload.
            var output = new byte[4 + (no_pin ? 0 : 4) + (data == null ? 0 : data.Length)];
            output[0] = 2;
            cs += 2;
            output[1] = Command;
            cs += Command;
            // The length field is a single byte, so this frame format can describe at most 255
            // data bytes.
            output[2] = (byte)(data == null ? 0 : data.Length);
            cs += output[2];

            int index = 3;
            if (data != null)
            {
                Array.Copy(data, 0, output, index, data.Length);
                index += data.Length;
                for (int i = 0; i < data.Length; i++)
                    cs += data[i];
            }
            // Only the low 8 bits of the running sum are stored, and the PIN that follows is not
            // part of the checksum.
            output[index] = (byte)(cs & 0xFF);
            index++;

            // On a route other than BLE or NFC, the 4 PIN bytes are still reserved and stay zero.
            if (!no_pin)
            {
                if (route == CommsChannel.BLE)
                {
                    Array.Copy(BitConverter.GetBytes(Globals.CurrentDeviceBLEPIN), 0, output, index, 4);
                }
                if (route == CommsChannel.NFC)
                {
                    Array.Copy(BitConverter.GetBytes(Globals.CurrentNFCPIN), 0, output, index, 4);
                    Log.Debug("Appeneded NFC pin");
                }
            }

            return output;
        }

        /// <summary>
        /// For an error frame, the code is the first payload byte, at raw offset 3. Otherwise it is
        /// the locally set 100 or 101, or 0.
        /// </summary>
        [XmlIgnore]
        public int ErrorCode
        {
            get
            {
                if (ResponseCommand == MSG_ERROR)
                    return _rawData[3];
                else
                    return _ErrorCode;
            }
        }

        /// <summary>
        /// For an error frame, the information is the second payload byte, at raw offset 4. This
        /// value is only valid if the frame had at least 2 data bytes.
        /// </summary>
        [XmlIgnore]
        public int ErrorInfo
        {
            get
            {
                if (ResponseCommand == MSG_ERROR)
                    return _rawData[4];
                else
                    return 0;
            }
        }

        [XmlIgnore]
        public virtual string ResponseAsString
        {
            get
            {
                if (_rawData == null)
                    return "_rawData: null";
                return BitConverter.ToString(_rawData);
            }
        }

        public bool SetResponse(byte[] resp)
        {
            // The reply is copied, so later changes to the caller's buffer do not affect parsing.
            _rawData = new byte[resp.Length];
            Array.Copy(resp, _rawData, resp.Length);
            Log.Debug("RawData: " + BitConverter.ToString(_rawData));
            // Error frames and length or checksum failures stop here, each with one MessageFail.
            if (CheckErrorResponse())
            {
                return false;
            }

            // A subclass's decoding failure is reported as a single MessageFail, and
            // MessageResponse is raised only when decoding succeeds.
            if (ProcessResponse())
            {
                NotifyMessageResponse();
                return true;
            }
            else
            {
                NotifyMessageFail("ProcessResponse fail");
                return false;
            }
        }

		/// <summary>
		/// Returns true when processing must stop, and every such path has already raised
		/// MessageFail.
		/// </summary>
		private bool CheckErrorResponse()
		{
			// check if it is an error response
			if (!CheckLength())
			{
				_ErrorCode = 101; // length
				NotifyMessageFail("Length fail");
				return true;
			}

			// Also repeats the length rule, so a frame reaching this point is known to be exactly
			// length + 4 bytes.
			if (VerifyCsum(_rawData))
			{
				ResponseCommand = _rawData[1];
				if (ResponseCommand == MSG_ERROR)
				{
					// The payload of an error frame is stored in Data so that ErrorCode, ErrorInfo
					// and CommsMessageError can read it.
					Length = _rawData[2];
					if (Length > 0)
					{
						Data = new byte[Length];
						Array.Copy(_rawData, 3, Data, 0, Data.Length);
					}
					else
					{
						Data = null;
					}
					// Only a CommsMessageError instance decodes the error frame into text; other
					// message types just report the code.
					if (this is CommsMessageError)
						ProcessResponse();
					NotifyMessageFail("Error response code: " + ErrorCode);
					return true;
				}
			}
			else {
				_ErrorCode = 100; //csum fail
				NotifyMessageFail("Checksum fail");
				return true;
			}
            return false;
        }

        /// <summary>
        /// Base decoding copies the payload out of the frame into Data, and sets Data to null when
        /// the payload is empty. It repeats the length and checksum rules, so a direct call without
        /// SetResponse still refuses a malformed frame.
        /// </summary>
        public virtual bool ProcessResponse()
        {
            if (VerifyCsum(_rawData))
            {
                ResponseCommand = _rawData[1];
                Length = _rawData[2];
                if (_rawData.Length != Length + 4)
                {
                    _ErrorCode = 101; // length
                    return false;
                }
                if (Length > 0)
                {
                    Data = new byte[Length];
                    Array.Copy(_rawData, 3, Data, 0, Data.Length);
                }
                else
                {
                    Data = null;
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// Example: 02 29 00 2B has length byte 0 and 4 bytes in total, so it passes. A frame
        /// carrying a 4-byte PIN would have 8 bytes and would fail.
        /// </summary>
        public virtual bool CheckLength()
        {
            if (_rawData.Length < 4)
                return false;
            int len = _rawData[2];
            if (_rawData.Length != len + 4)
                return false;
            return true;
        }

        public bool VerifyMessage()
        {
            if (!CheckLength())
                return false;
            return VerifyCsum(_rawData);
        }
         
        /// <summary>
        /// Sums the start byte, the command, the length and the payload, then compares the low 8
        /// bits of the sum with the final byte.
        /// </summary>
        public static bool VerifyCsum(byte[] d)
        {
            if (d.Length < 4)
                return false;
            int len = d[2];
            if (d.Length != len + 4)
                return false;
            UInt32 cs = 0;
            for (int i = 0; i < 3 + len; i++)
            {
                cs += d[i];
            }
            return d[d.Length - 1] == (cs & 0xFF);
        }

        // used to notify main program on result of sending a message
        public event HandleMessageFail MessageFail;
        public event HandleMessageResponse MessageResponse;

        public void NotifyMessageResponse()
        {
            if (MessageResponse != null)
            {
                MessageResponse(this);
            }
        }

        public void NotifyMessageFail(string why)
        {
            if (MessageFail != null)
            {
                MessageFail(this, why);
            }
        }

        /// <summary>
        /// GetInvocationList returns a snapshot, so detaching each handler inside the loop does not
        /// disturb the iteration.
        /// </summary>
        public void RemoveAllMessageResponseHandlers()
        {
            if (MessageResponse != null)
            {
                var ds = MessageResponse.GetInvocationList();
                foreach (var d in ds)
                    MessageResponse -= (HandleMessageResponse)d;
            }

            if (MessageFail != null)
            {
                var ds = MessageFail.GetInvocationList();
                foreach (var d in ds)
                    MessageFail -= (HandleMessageFail)d;
            }
        }
			
	}
}
