/*
 * The ping message the reader sends on each loop pass, with a hash over its three values, and the
 * response code the server returns.
 */
using System;

namespace ComplianceCloud
{
	public class ReaderPingData
	{
		#region Properties

        public string UID
        {
            get;
            set;
        }

		public bool OnBattery
		{
			get;
			set;
		}

		public DateTime GasExpireDate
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
			// OnBattery enters as "True" or "False" and GasExpireDate as its ToString text, which
			// follows the current culture, so both sides must format dates alike.
			var myHash = Hasher.GenerateHash(new object[] { UID, OnBattery, GasExpireDate });
			return Hash == myHash;
		}

		public void AddHash()
		{
			Hash = Hasher.GenerateHash(new object[] { UID, OnBattery, GasExpireDate });
		}

		#endregion
	}

	public class ReaderPingResponse
	{
		#region Enums

		public enum ResponseCodes
		{
			Success,
			Fail,
			UnrecognisedUID
		}

		#endregion

		#region Constructors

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
