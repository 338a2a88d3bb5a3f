// Stand-in for Microsoft.AppCenter.Analytics.Analytics: only named as a service in AppCenter.Start.
namespace Microsoft.AppCenter.Analytics
{
	public static class Analytics
	{
	}
}
