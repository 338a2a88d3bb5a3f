/*
 * A reader registration request and the server's reply, which carries a response code plus
 * identifiers and names.
 */
namespace ComplianceCloud
{
	public class ReaderRegisterData
	{
		#region Properties

		public string SiteUID
		{
			get;
			set;
		}

		public string UID
		{
			get;
			set;
		}

		public int ModeID
		{
			get;
			set;
		}

		public string Location
		{
			get;
			set;
		}

		public string AlertEmail
		{
			get;
			set;
		}

		public string AlertSMS
		{
			get;
			set;
		}

		public string RealTimeURL
		{
			get;
			set;
		}

		/// <summary>
		/// Json.NET uses the property name as the JSON key, so renaming this spelling changes the
		/// field the server receives.
		/// </summary>
		public string EnforcerSerialNumbver
		{
			get;
			set;
		}

		public string EMail
		{
			get;
			set;
		}

		public string Phone
		{
			get;
			set;
		}

		public string Hash
		{
			set;
			get;
		}

		public void AddHash()
		{
			// Only UID, ModeID and Location are hashed, so the other fields can change without
			// affecting CheckHash; for example, UID "A", ModeID 3 and Location "B" hash the text
			// "A3B" plus the fixed suffix.
			Hash = Hasher.GenerateHash(new object[] { UID, ModeID, Location });
		}

		public bool CheckHash()
		{
			var myHash = Hasher.GenerateHash(new object[] { UID, ModeID, Location });
			return Hash == myHash;
		}

		#endregion
	}


	public class ReaderRegisterResponse
	{
		#region Enums

		public enum ResponseCodes
		{
			Success,
			Fail,
			UnrecognisedUID,
			UnrecognisedModeID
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

		public string UID
		{
			get;
			set;
		}

		public string SiteUID
		{
			get;
			set;
		}

		public string CompanyName
		{
			get;
			set;
		}

		public string SiteName
		{
			get;
			set;
		}

		#endregion
	}
}
