/*
 * Carries one device event for the server, with a hash over the event fields that the receiver can
 * recompute, plus the response code that comes back.
 */
namespace ComplianceCloud
{
	public class EventLogData
	{
		#region Properties

		public string ReaderUID
		{
			get;
			set;
		}

		public int DeviceType
		{
			get;
			set;
		}

		public int DeviceModel
		{
			get;
			set;
		}

		public string SerialNumber
		{
			get;
			set;
		}

		public string Event
		{
			get;
			set;
		}

		public string Detail
		{
			get;
			set;
		}

		public uint TimeStamp
		{
			get;
			set;
		}

		public string Hash
		{
			set;
			get;
		}

		public bool CheckHash()
		{
			// This order puts TimeStamp before Event and Detail, unlike the declaration order;
			// AddHash must list the values in the same order or every check fails.
			var myHash = Hasher.GenerateHash(new object[] { ReaderUID, DeviceType, DeviceModel, SerialNumber, TimeStamp, Event, Detail });
			return Hash == myHash;
		}

		public void AddHash()
		{
			Hash = Hasher.GenerateHash(new object[] { ReaderUID, DeviceType, DeviceModel, SerialNumber, TimeStamp, Event, Detail });
		}

		#endregion
	}

    public class EventLogResponse
    {
        #region Enums

        /// <summary>
        /// Numeric codes map by declaration order: 0 Success, 1 Fail, 2 UnrecognisedReaderUID.
        /// </summary>
        public enum ResponseCodes
        {
            Success,
            Fail,
            UnrecognisedReaderUID
        }

        #endregion

        #region Properties

        public ResponseCodes ResponseCode
        {
            get;
            set;
        }

        #endregion
    }
}
