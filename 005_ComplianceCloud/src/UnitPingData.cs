/*
 * A per-unit status message with reader and unit identity and compliance and alarm flags, hashed
 * over every property except Hash, and the server reply carrying a response code, a
 * RequireAttention integer and a unit UID.
 */
namespace ComplianceCloud
{
    public class UnitPingData
    {
        #region Properties

        public string ReaderUID
        {
            get;
            set;
        }

        public string UnitUID
        {
            get;
            set;
        }

        public string User
        {
            get;
            set;
        }

        public bool InCompliance
        {
            get;
            set;
        }

        public bool InAlarm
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

		public string Hash
        {
            set;
            get;
        }

        public bool CheckHash()
        {
            // For example, "R1", "U2", a null User, true, false, 1, 2 and "S" give
            // "R1U2TrueFalse12S" before the fixed suffix; AddHash must keep this order.
            var myHash = Hasher.GenerateHash(new object[] { ReaderUID, UnitUID, User, InCompliance, InAlarm, DeviceType, DeviceModel, SerialNumber });
            return Hash == myHash;
        }

        public void AddHash()
        {
            Hash = Hasher.GenerateHash(new object[] {  ReaderUID, UnitUID, User, InCompliance, InAlarm, DeviceType, DeviceModel, SerialNumber });
        }

        #endregion
    }

    public class UnitPingResponse
    {
        #region Enums

        public enum ResponseCodes
        {
            Success,
            Fail,
            /// <summary>
            /// Numeric codes map by declaration order: 0 Success, 1 Fail, 2 UnrecognisedReaderUID.
            /// </summary>
            UnrecognisedReaderUID
        }

        #endregion

        #region Properties

        public ResponseCodes ResponseCode
        {
            get;
            set;
        }

        public int RequireAttention
        {
            get;
            set;
        }

        public string UnitUID
        {
            get;
            set;
        }

        #endregion
    }
}
