/*
 * Holds the user's export options as plain settable properties, with the two text options starting
 * empty rather than null.
 */
namespace DWGExporter
{
    public sealed class AppConfig
    {
        public bool AutoExportAfterSave { get; set; }
        public bool AddPointsToPipe { get; set; }
        public bool UseStandardName { get; set; }
        public string StandardName { get; set; } = string.Empty;
        public bool EnableDefaultExportPath { get; set; }
        public string DefaultExportPath { get; set; } = string.Empty;
    }
}
