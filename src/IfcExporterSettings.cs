/*
 * Holds the IFC exporter's switches and their defaults. Colours, transparency, properties,
 * separate objects for geometry-bearing descendants, model coordinates, item paths and the source
 * model name are on by default. Appending to an existing file and combining by parent start off.
 */
namespace DWGExporter
{
    internal sealed class IfcExporterSettings
    {
        public string IfcFileExtension { get; set; } = ".ifc";
        public bool AppendToExistingIfcIfSamePath { get; set; }
        public string ApplicationName { get; set; } = "DWGExporter";
        /// <summary>
        /// Filled from this assembly's version number each time a settings object is created.
        /// </summary>
        public string ApplicationVersion { get; set; } = typeof(IfcExporterSettings).Assembly.GetName().Version.ToString();
        public bool ExportColors { get; set; } = true;
        public bool ExportTransparency { get; set; } = true;
        public bool ExportProperties { get; set; } = true;
        public bool CombineGeometryBySelectedParentItem { get; set; }
        public bool ExportGeometryBearingDescendantsAsSeparateObjects { get; set; } = true;
        public bool PreserveModelCoordinates { get; set; } = true;
        public bool IncludeNavisItemPathAsProperties { get; set; } = true;
        public bool IncludeSourceModelName { get; set; } = true;
    }
}
