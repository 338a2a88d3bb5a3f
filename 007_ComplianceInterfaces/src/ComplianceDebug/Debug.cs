using System;
using System.IO;
using System.Threading.Tasks;
using Serilog;
using Serilog.Events;

namespace ComplianceDebug
{
    /// <summary>
    /// The app's logger. The debug setting chooses what it writes: bit 0 (1) the trace lines
    /// (debug level), bit 1 (2) remote logging, bit 2 (4) the log file.
    /// </summary>
    public static class Debug
    {
        public const int Trace = 1;
        public const int Remote = 2;
        public const int File = 4;

        public static int DebugSetting { get; set; } = 0xff;

        /// <summary>Key of the remote (AppCenter) service that takes the remote log.</summary>
        public static string AppCenterKey { get; set; }

        public static string LogFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "logs", "compliance.log");

        public static ILogger Logger { get; private set; } = CreateLogger(0xff);

        /// <summary>Closes the log and opens it again with the level and outputs that the setting chooses.</summary>
        public static void RestartLogger(int setting)
        {
            ILogger old = Logger;
            Logger = CreateLogger(setting);
            (old as IDisposable)?.Dispose();
        }

        /// <summary>Asks for the storage permission that the log file needs.</summary>
        public static async Task GetPermissions()
        {
            if (await Xamarin.Essentials.Permissions.CheckStatusAsync<Xamarin.Essentials.Permissions.StorageWrite>() != Xamarin.Essentials.PermissionStatus.Granted)
                await Xamarin.Essentials.Permissions.RequestAsync<Xamarin.Essentials.Permissions.StorageWrite>();
        }

        public static void WriteLine(string message)
        {
            Logger.Debug("{Message}", message);
        }

        private static ILogger CreateLogger(int setting)
        {
            LoggerConfiguration config = new LoggerConfiguration()
                .MinimumLevel.Is((setting & Trace) == Trace ? LogEventLevel.Debug : LogEventLevel.Information)
                .WriteTo.Console();
            if ((setting & File) == File)
                config = config.WriteTo.File(LogFile);
            return config.CreateLogger();
        }
    }
}
