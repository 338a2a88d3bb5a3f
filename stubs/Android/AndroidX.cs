// Stands in for AndroidX (AppCompatActivity, ContextCompat, ActivityCompat).
using Android.App;
using Android.Content;
using Android.Content.PM;

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : Activity
    {
    }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        public static Permission CheckSelfPermission(Context context, string permission)
        {
            return AndroidHost.CheckPermission(permission);
        }
    }
}

namespace AndroidX.Core.App
{
    public static class ActivityCompat
    {
        /// <summary>Asks the user (AndroidHost.AnswerPermission) on the main loop, then reports to the activity's OnRequestPermissionsResult.</summary>
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            AndroidHost.RequestPermissions(activity, permissions, requestCode);
        }
    }
}
