/*
 * Appends timestamped lines to one shared diagnostics log, so a selection or export run can be
 * traced by its session id. StartSession builds an id from a name, the local time and a
 * process-wide counter, logs a start line and returns the id. Callers then pass that id to Log and
 * LogCounters. A lock serialises every write to the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace DWGExporter
{
    internal static class ExportPipelineDiagnostics
    {
        private static readonly object Sync = new object();
        private static int _sessionCount;

        public static string StartSession(string name)
        {
            // The interlocked counter keeps ids distinct when two sessions with the same name
            // start within the same second.
            var sessionId = string.Format(CultureInfo.InvariantCulture, "{0}-{1:yyyyMMddHHmmss}-{2}", name, DateTime.Now, Interlocked.Increment(ref _sessionCount));
            Log(sessionId, "session.start", "Session started.");
            return sessionId;
        }

        public static void Log(string sessionId, string stage, string message)
        {
            var line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-ddTHH:mm:ss.fff} [{1}] {2}: {3}{4}", DateTime.Now, sessionId, stage, message, Environment.NewLine);
            try
            {
                // The lock orders writers only within this process. Creating the folder on each
                // write means deleting it while the program runs does not break logging.
                lock (Sync)
                {
                    Directory.CreateDirectory(LocalDataPaths.Root);
                    File.AppendAllText(LocalDataPaths.DiagnosticsLogFile, line);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Diagnostics never stop a selection or an export.
            }
        }

        public static void LogCounters(string sessionId, string stage, params KeyValuePair<string, object>[] counters)
        {
            // Each counter prints as key=value, joined by commas, for example "roots=2, paths=5".
            // A null value prints as an empty string.
            Log(sessionId, stage, string.Join(", ", counters.Select(counter => counter.Key + "=" + Convert.ToString(counter.Value, CultureInfo.InvariantCulture))));
        }
    }
}
