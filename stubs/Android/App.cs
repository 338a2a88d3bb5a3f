// Stands in for Android.App (Activity, Application, PendingIntent, the manifest attributes) and the system side that starts activities.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;

namespace Android.App
{
    public class Activity : Context
    {
        public Intent Intent { get; set; }

        public Window Window { get; } = new Window();

        /// <summary>The focused native view; none here, since the Forms views have no native peers.</summary>
        public View CurrentFocus => Window.Focused;

        internal bool Resumed;

        /// <summary>
        /// The lifecycle callbacks here have empty bodies, whereas Android's own ones do base work
        /// and throw SuperNotCalledException when an override does not call them.
        /// </summary>
        protected internal virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        public virtual void OnCreate(Bundle savedInstanceState, PersistableBundle persistentState)
        {
            OnCreate(savedInstanceState);
        }

        protected internal virtual void OnStart()
        {
        }

        protected internal virtual void OnResume()
        {
        }

        protected internal virtual void OnPause()
        {
        }

        protected internal virtual void OnNewIntent(Intent intent)
        {
        }

        protected internal virtual void OnDestroy()
        {
        }

        /// <summary>
        /// Empty in this stub, unlike Android, where the default finishes the activity.
        /// </summary>
        public virtual void OnBackPressed()
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [Android.Runtime.GeneratedEnum] Permission[] grantResults)
        {
        }
    }

    public class Application : Context
    {
        static readonly Application _context = new Application();

        /// <summary>The application context.</summary>
        public static Context Context => _context;
    }

    [Flags]
    public enum PendingIntentFlags
    {
        Immutable = 0x4000000,
    }

    public class PendingIntent : Java.Lang.Object
    {
        internal readonly Intent Intent;

        PendingIntent(Intent intent)
        {
            Intent = intent;
        }

        /// <summary>
        /// Ignores requestCode and flags and makes a new object on each call, whereas Android hands
        /// back the same PendingIntent for an equal intent and request code.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            return new PendingIntent(intent);
        }
    }

    // 004 only names this type in a using alias.
    public class AlertDialog : Java.Lang.Object
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public ConfigChanges ConfigurationChanges { get; set; }
        public bool Exported { get; set; }
        public string Label { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
        public string Theme { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataHost { get; set; }
        public string[] DataMimeTypes { get; set; }
        public string[] DataPathPatterns { get; set; }
        public string[] DataSchemes { get; set; }
        public string Icon { get; set; }
        public string Label { get; set; }
        public int Priority { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MetaDataAttribute : Attribute
    {
        public MetaDataAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public string Resource { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// What Android itself does for the app here: it starts activities from intents (following
    /// their ActivityAttribute), delivers broadcasts to registered receivers, and answers permission
    /// requests. All of it runs on the MainLoop.
    /// </summary>
    public static class AndroidHost
    {
        static readonly List<Activity> _stack = new List<Activity>();
        static readonly List<(Context context, BroadcastReceiver receiver, IntentFilter filter)> _receivers = new List<(Context, BroadcastReceiver, IntentFilter)>();
        static readonly HashSet<string> _granted = new HashSet<string>();

        /// <summary>The user's answer to a permission request (true: Allow). Everything is allowed unless set.</summary>
        public static Func<string, bool> AnswerPermission { get; set; } = permission => true;

        /// <summary>The activity on top, or null before the first has started.</summary>
        public static Activity CurrentActivity
        {
            get { lock (_stack) return _stack.LastOrDefault(); }
        }

        /// <summary>Finds the activity type marked MainLauncher in the assembly, or null.</summary>
        public static Type FindLauncher(Assembly assembly)
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            return types.FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t) && !t.IsAbstract
                && t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
        }

        internal static void StartActivity(Intent intent)
        {
            MainLoop.Post(() => Launch(intent));
        }

        static void Launch(Intent intent)
        {
            // An intent with no activity type is logged and dropped; Android would resolve it
            // through the intent filters, which this stub never consults, or throw
            // ActivityNotFoundException.
            if (intent.ActivityType == null)
            {
                Android.Util.Log.Debug("ActivityManager", "No activity here handles " + intent.Action + " " + intent.Data);
                return;
            }
            var attribute = intent.ActivityType.GetCustomAttribute<ActivityAttribute>() ?? new ActivityAttribute();
            Activity top = CurrentActivity;
            Activity existing;
            lock (_stack) existing = _stack.LastOrDefault(a => a.GetType() == intent.ActivityType);
            bool reuse = existing != null && (attribute.LaunchMode == LaunchMode.SingleTask || attribute.LaunchMode == LaunchMode.SingleInstance
                || (existing == top && (attribute.LaunchMode == LaunchMode.SingleTop || (intent.Flags & ActivityFlags.SingleTop) != 0)));
            if (top != null && top.Resumed)
            {
                top.Resumed = false;
                top.OnPause();
            }
            if (reuse)
            {
                // SingleTask clears the activities above the reused one.
                lock (_stack) _stack.RemoveRange(_stack.IndexOf(existing) + 1, _stack.Count - _stack.IndexOf(existing) - 1);
                existing.OnNewIntent(intent);
                existing.OnResume();
                existing.Resumed = true;
                return;
            }
            var activity = (Activity)Activator.CreateInstance(intent.ActivityType);
            activity.Intent = intent;
            lock (_stack)
            {
                // A NoHistory activity is finished once another one comes over it.
                if (top != null && top.GetType().GetCustomAttribute<ActivityAttribute>()?.NoHistory == true)
                    _stack.Remove(top);
                _stack.Add(activity);
            }
            activity.OnCreate(null);
            activity.OnStart();
            activity.OnResume();
            activity.Resumed = true;
        }

        internal static void RegisterReceiver(Context context, BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (_receivers) _receivers.Add((context, receiver, filter));
        }

        internal static void UnregisterReceiver(BroadcastReceiver receiver)
        {
            lock (_receivers) _receivers.RemoveAll(r => r.receiver == receiver);
        }

        internal static void SendBroadcast(Intent intent)
        {
            MainLoop.Post(() =>
            {
                List<(Context context, BroadcastReceiver receiver, IntentFilter filter)> matching;
                // Only the action is matched; Android also checks categories and data.
                lock (_receivers) matching = _receivers.Where(r => r.filter.Actions.Contains(intent.Action)).ToList();
                foreach (var r in matching)
                    r.receiver.OnReceive(r.context, intent);
            });
        }

        internal static Permission CheckPermission(string permission)
        {
            // A permission counts as granted only after a request has been allowed, so even
            // install-time ones such as NFC read Denied until requested, unlike on Android.
            lock (_granted) return _granted.Contains(permission) ? Permission.Granted : Permission.Denied;
        }

        internal static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            MainLoop.Post(() =>
            {
                var results = new Permission[permissions.Length];
                for (int i = 0; i < permissions.Length; i++)
                {
                    if (CheckPermission(permissions[i]) != Permission.Granted && AnswerPermission(permissions[i]))
                        lock (_granted) _granted.Add(permissions[i]);
                    results[i] = CheckPermission(permissions[i]);
                }
                activity.OnRequestPermissionsResult(requestCode, permissions, results);
            });
        }
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string Nfc = "android.permission.NFC";
            public const string ReadCalendar = "android.permission.READ_CALENDAR";
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
            public const string WriteCalendar = "android.permission.WRITE_CALENDAR";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
        }
    }
}
