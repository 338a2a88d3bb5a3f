// Stand-in for Microsoft.AppCenter.Crashes.Crashes: no report is ever sent, so its events never fire.
using System;

namespace Microsoft.AppCenter.Crashes
{
	public static class Crashes
	{
#pragma warning disable CS0067
		public static event EventHandler SendingErrorReport;
		public static event EventHandler SentErrorReport;
		public static event EventHandler FailedToSendErrorReport;
#pragma warning restore CS0067

		public static void TrackError(Exception exception)
		{
		}
	}
}
