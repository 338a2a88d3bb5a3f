// Stand-in for Microsoft.AppCenter.AppCenter: Start only records that it was started; nothing is sent.
using System;

namespace Microsoft.AppCenter
{
	public static class AppCenter
	{
		public static bool Started { get; private set; }

		public static void Start(string appSecret, params Type[] services)
		{
			Started = true;
		}
	}
}
