// Stands in for Xamarin.Essentials.Platform: the other stand-ins here need no activity and ask no system for permissions, so both calls have nothing to do.
namespace Xamarin.Essentials
{
    public static class Platform
    {
        public static void Init(object activity, object bundle)
        {
        }

        public static void OnRequestPermissionsResult<TResult>(int requestCode, string[] permissions, TResult[] grantResults)
        {
        }
    }
}
