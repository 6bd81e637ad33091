/*
 * Collects the outcome of one IFC export: the output and log paths, schema and unit text, the
 * object counts, whether the output was appended to an existing file, and the elapsed time. The
 * text fields start empty rather than null.
 */
using System;

namespace DWGExporter
{
    internal sealed class IfcExportResult
    {
        public string OutputPath { get; set; } = string.Empty;
        public string LogPath { get; set; } = string.Empty;
        public string Schema { get; set; } = string.Empty;
        public string Units { get; set; } = string.Empty;
        public int SelectedItemCount { get; set; }
        public int GeometryObjectCount { get; set; }
        public int FragmentCount { get; set; }
        public int TriangleCount { get; set; }
        public int PropertySetCount { get; set; }
        public bool AppendedToExistingFile { get; set; }
        public TimeSpan Duration { get; set; }
    }
}
