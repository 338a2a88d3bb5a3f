// Stands in for Android.Content (Context, Intent, IntentFilter, BroadcastReceiver, ContentResolver) and Android.Content.PM.
using System;
using System.Collections.Generic;
using System.IO;
using Android.App;
using Android.Content.PM;
using Android.Database;
using Android.OS;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string InputMethodService = "input_method";
        public const string LocationService = "location";
        public const string NfcService = "nfc";
        public const string UsbService = "usb";

        static readonly ContentResolver _contentResolver = new ContentResolver();
        static readonly Dictionary<string, Java.Lang.Object> _services = new Dictionary<string, Java.Lang.Object>
        {
            { InputMethodService, new Android.Views.InputMethods.InputMethodManager() },
            { LocationService, new Android.Locations.LocationManager() },
            { NfcService, new Android.Nfc.NfcManager() },
            { UsbService, new Android.Hardware.Usb.UsbManager() },
        };

        public ContentResolver ContentResolver => _contentResolver;

        /// <summary>The system service of that name, or null when the host has none.</summary>
        public Java.Lang.Object GetSystemService(string name)
        {
            _services.TryGetValue(name, out var service);
            return service;
        }

        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            AndroidHost.RegisterReceiver(this, receiver, filter);
            // Always returns null, whereas Android returns the current sticky broadcast that
            // matches the filter.
            return null;
        }

        public void UnregisterReceiver(BroadcastReceiver receiver)
        {
            // A receiver that is not registered is ignored, whereas Android throws
            // IllegalArgumentException.
            AndroidHost.UnregisterReceiver(receiver);
        }

        public void SendBroadcast(Intent intent)
        {
            AndroidHost.SendBroadcast(intent);
        }

        /// <summary>Starts the activity on the main loop; callable from any thread.</summary>
        public void StartActivity(Intent intent)
        {
            AndroidHost.StartActivity(intent);
        }
    }

    [Flags]
    public enum ActivityFlags
    {
        SingleTop = 0x20000000,
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionView = "android.intent.action.VIEW";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
        public const string CategoryDefault = "android.intent.category.DEFAULT";

        readonly Dictionary<string, Java.Lang.Object> _extras = new Dictionary<string, Java.Lang.Object>();

        internal Type ActivityType { get; private set; }
        internal ActivityFlags Flags { get; private set; }

        public Intent()
        {
        }

        /// <summary>An explicit intent for the activity type.</summary>
        public Intent(Context packageContext, Type type)
        {
            ActivityType = type;
        }

        internal Intent(Intent other)
        {
            ActivityType = other.ActivityType;
            Flags = other.Flags;
            Action = other.Action;
            Data = other.Data;
            foreach (var extra in other._extras)
                _extras[extra.Key] = extra.Value;
        }

        public string Action { get; set; }

        public Android.Net.Uri Data { get; set; }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public Intent PutExtra(string name, Java.Lang.Object value)
        {
            _extras[name] = value;
            return this;
        }

        public Java.Lang.Object GetParcelableExtra(string name)
        {
            _extras.TryGetValue(name, out var value);
            return value;
        }
    }

    public class IntentFilter : Java.Lang.Object
    {
        internal readonly List<string> Actions = new List<string>();

        public IntentFilter(string action)
        {
            Actions.Add(action);
        }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    /// <summary>
    /// Reads the files that intents point at. A file: URI is read from the local disk; no content
    /// provider is installed here, so other schemes find nothing.
    /// </summary>
    public class ContentResolver : Java.Lang.Object
    {
        internal ContentResolver()
        {
        }

        /// <summary>A one-row cursor with the file's _display_name and _size, or null.</summary>
        public ICursor Query(Android.Net.Uri uri, string[] projection, Bundle queryArgs, CancellationSignal cancellationSignal)
        {
            // Answers file: URIs from disk and ignores the projection, whereas Android only asks
            // content providers and returns null for such URIs.
            if (uri?.Scheme != "file" || !File.Exists(uri.Path))
                return null;
            var file = new FileInfo(uri.Path);
            return new RowCursor(new[] { "_display_name", "_size" }, new[] { file.Name, file.Length.ToString() });
        }

        public Stream OpenInputStream(Android.Net.Uri uri)
        {
            // Only file: URIs open; a content: URI throws here, where Android would read it from
            // its provider.
            if (uri?.Scheme != "file")
                throw new FileNotFoundException("No content provider for " + uri);
            return File.OpenRead(uri.Path);
        }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenSize = 0x400,
    }

    public enum LaunchMode
    {
        Multiple = 0,
        SingleTop = 1,
        SingleTask = 2,
        SingleInstance = 3,
    }

    public enum ScreenOrientation
    {
        Unspecified = -1,
        Landscape = 0,
        Portrait = 1,
    }

    public enum Permission
    {
        Denied = -1,
        Granted = 0,
    }
}
