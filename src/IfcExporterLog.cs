/*
 * Writes one log file per export into the IFC log folder, named from its creation time down to the
 * millisecond. Each line carries a timestamp and a level tag. AutoFlush makes every line reach the
 * file at once, so the file can be read while the export runs. Dispose closes the file.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace DWGExporter
{
    internal sealed class IfcExporterLog : IDisposable
    {
        private readonly StreamWriter _writer;

        public IfcExporterLog()
        {
            var folder = LocalDataPaths.IfcExportLogFolder;
            Directory.CreateDirectory(folder);
            Path = System.IO.Path.Combine(folder, "ifc-export-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + ".log");
            // Appends, so two exports started in the same millisecond share one file instead of failing.
            _writer = new StreamWriter(Path, true, new UTF8Encoding(false))
            {
                AutoFlush = true
            };
        }

        public string Path { get; }

        public void Info(string message)
        {
            Write("INFO", message);
        }

        public void Warn(string message)
        {
            Write("WARN", message);
        }

        public void Dispose()
        {
            _writer.Dispose();
        }

        private void Write(string level, string message)
        {
            // Each line reads as local time, then [INFO] or [WARN], then the message.
            _writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " [" + level + "] " + message);
        }
    }
}
