/*
 * Makes an independent copy of exporter settings, so one copy can change without affecting
 * another.
 */
namespace DWGExporter
{
    internal static class IfcExporterSettingsManager
    {
        /// <summary>
        /// Copies all twelve properties one by one. A property added to IfcExporterSettings must be
        /// added here too, or the clone silently keeps that property's default. Every property is a
        /// bool or an immutable string, so this member-by-member copy shares nothing that can
        /// change. A null argument throws NullReferenceException.
        /// </summary>
        public static IfcExporterSettings Clone(IfcExporterSettings settings)
        {
            return new IfcExporterSettings
            {
                IfcFileExtension = settings.IfcFileExtension,
                AppendToExistingIfcIfSamePath = settings.AppendToExistingIfcIfSamePath,
                ApplicationName = settings.ApplicationName,
                ApplicationVersion = settings.ApplicationVersion,
                ExportColors = settings.ExportColors,
                ExportTransparency = settings.ExportTransparency,
                ExportProperties = settings.ExportProperties,
                CombineGeometryBySelectedParentItem = settings.CombineGeometryBySelectedParentItem,
                ExportGeometryBearingDescendantsAsSeparateObjects = settings.ExportGeometryBearingDescendantsAsSeparateObjects,
                PreserveModelCoordinates = settings.PreserveModelCoordinates,
                IncludeNavisItemPathAsProperties = settings.IncludeNavisItemPathAsProperties,
                IncludeSourceModelName = settings.IncludeSourceModelName
            };
        }
    }
}
