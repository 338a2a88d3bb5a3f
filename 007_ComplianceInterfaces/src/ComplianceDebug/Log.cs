/*
 * Static helpers that pass log lines to the shared Debug.Logger at debug, information or error
 * level. Each call reads Debug.Logger anew, so it follows a logger swapped by RestartLogger. The
 * overloads that take a caller, source or line put a location prefix, built by Where, before the
 * message; an exception is handed to the logger along with the message.
 */
using System;
using System.IO;

namespace ComplianceDebug
{
    /// <summary>
    /// Log lines of the app, written through <see cref="Debug.Logger"/>. A line may name the
    /// method that writes it, its source (a file or an object) and a line number.
    /// </summary>
    public static class Log
    {
        public static void Debug(string message, string caller = null, object source = null, int line = 0)
        {
            ComplianceDebug.Debug.Logger.Debug("{Where}{Message}", Where(caller, source, line), message);
        }

        public static void Info(string message)
        {
            ComplianceDebug.Debug.Logger.Information("{Message}", message);
        }

        public static void Error(string message)
        {
            ComplianceDebug.Debug.Logger.Error("{Message}", message);
        }

        public static void Error(string message, string caller, object source = null, int line = 0)
        {
            ComplianceDebug.Debug.Logger.Error("{Where}{Message}", Where(caller, source, line), message);
        }

        public static void Error(string message, Exception e, string caller = null)
        {
            ComplianceDebug.Debug.Logger.Error(e, "{Where}{Message}", Where(caller, null, 0), message);
        }

        public static void Error(Exception e, string message)
        {
            ComplianceDebug.Debug.Logger.Error(e, "{Message}", message);
        }

        /// <summary>
        /// Builds the location prefix from whichever of source, line and caller are given.
        /// </summary>
        private static string Where(string caller, object source, int line)
        {
            // A string source is taken as a file path and keeps only its file name; any other
            // object gives its type name, and null gives null.
            string where = source is string file ? Path.GetFileName(file) : source?.GetType().Name;
            // The line is added even with no source, which gives for example ":12".
            if (line != 0)
                where += ":" + line;
            if (caller != null)
                where = where == null ? caller : where + " " + caller;
            return where == null ? "" : where + ": ";
        }
    }
}
