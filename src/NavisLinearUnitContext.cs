/*
 * Holds the document unit and the display unit, each with its name and millimetres per unit, plus
 * the display abbreviation and a numeric format string. UnitUtils fills these values.
 */
using Autodesk.Navisworks.Api;

namespace DWGExporter
{
    internal sealed class NavisLinearUnitContext
    {
        public Units DocumentUnit { get; set; }
        public string DocumentUnitDisplayName { get; set; } = string.Empty;
        public double DocumentUnitToMillimeters { get; set; }
        public Units DisplayUnit { get; set; }
        public string DisplayUnitDisplayName { get; set; } = string.Empty;
        public double DisplayUnitToMillimeters { get; set; }
        public string DisplayLabel { get; set; } = string.Empty;
        public string DisplayFormat { get; set; } = string.Empty;
    }
}
