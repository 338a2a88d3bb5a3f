// Stands in for Xamarin.Essentials.Connectivity: the host reaches its network, so access is Internet.
namespace Xamarin.Essentials
{
    public enum NetworkAccess
    {
        Internet
    }

    public static class Connectivity
    {
        public static NetworkAccess NetworkAccess => NetworkAccess.Internet;
    }
}
