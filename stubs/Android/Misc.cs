// Stands in for the smaller Android namespaces 004 uses: Android.Net.Uri, Android.Database, Android.Provider, Android.Util, and namespaces it only imports.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Android.Content;

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly System.Uri _uri;

        Uri(System.Uri uri)
        {
            _uri = uri;
        }

        public static Uri Parse(string uriString) => new Uri(new System.Uri(uriString, UriKind.RelativeOrAbsolute));

        public string Scheme => _uri.IsAbsoluteUri ? _uri.Scheme : null;

        public string Path => _uri.IsAbsoluteUri ? (_uri.IsFile ? _uri.LocalPath : _uri.AbsolutePath) : _uri.OriginalString;

        public override string ToString() => _uri.OriginalString;
    }
}

namespace Android.Database
{
    public interface ICursor : IDisposable
    {
        int ColumnCount { get; }
        string GetColumnName(int columnIndex);
        string GetString(int columnIndex);
        bool MoveToFirst();
    }

    /// <summary>A cursor over one row of values.</summary>
    class RowCursor : Java.Lang.Object, ICursor
    {
        readonly string[] _columns;
        readonly string[] _values;
        bool _onRow;

        public RowCursor(string[] columns, string[] values)
        {
            _columns = columns;
            _values = values;
        }

        public int ColumnCount => _columns.Length;

        public string GetColumnName(int columnIndex) => _columns[columnIndex];

        public string GetString(int columnIndex)
        {
            if (!_onRow)
                throw new InvalidOperationException("The cursor is not on a row.");
            return _values[columnIndex];
        }

        public bool MoveToFirst() => _onRow = true;

        public void Dispose()
        {
        }
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public static class Secure
        {
            public const string AndroidId = "android_id";

            /// <summary>
            /// The setting's value, or null. The Android ID is 16 hex digits that stay the same on
            /// this machine (taken from its machine id, or its name where it has none).
            /// </summary>
            public static string GetString(ContentResolver resolver, string name)
            {
                if (name != AndroidId)
                    return null;
                string machine = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : System.Environment.MachineName;
                byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(AndroidId + ":" + machine));
                return Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
            }
        }
    }
}

namespace Android.Util
{
    /// <summary>The Android log; lines go to standard output, as logcat shows them.</summary>
    public static class Log
    {
        public static int Debug(string tag, string msg)
        {
            string line = "D/" + tag + ": " + msg;
            Console.WriteLine(line);
            return line.Length;
        }
    }
}

// Namespaces that 004 imports without using a type from them.
namespace Android.Graphics
{
    static class NamespaceMarker { }
}

namespace Android.Widget
{
    static class NamespaceMarker { }
}

namespace Org.Apache.Http.Authentication
{
    static class NamespaceMarker { }
}
