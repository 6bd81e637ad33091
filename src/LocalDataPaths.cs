/*
 * Names every file the program keeps under one folder in the user's local application data. Root
 * can be set from inside the assembly, and each path is recombined on every read, so changing Root
 * moves all of them.
 */
using System;
using System.IO;

namespace DWGExporter
{
    internal static class LocalDataPaths
    {
        internal static string Root { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DWGExporter");

        public static string ConfigFile => Path.Combine(Root, "config.xml");

        public static string UiStateFile => Path.Combine(Root, "ui-state.txt");

        public static string UiStateLogFile => Path.Combine(Root, "ui-state.log");

        public static string DiagnosticsLogFile => Path.Combine(Root, "diagnostics.log");

        public static string IfcExportLogFolder => Path.Combine(Root, "IfcExportLogs");
    }
}
