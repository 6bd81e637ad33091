/*
 * Turns Navisworks property data into IFC pieces: a dotted readable name for a property, a
 * property set name for a source, and an IFC value whose type follows the record's kind.
 */
using System.Globalization;
using Xbim.Ifc4.DateTimeResource;
using Xbim.Ifc4.MeasureResource;

namespace DWGExporter
{
    internal static class IFCPropertyAttacher
    {
        /// <summary>
        /// Both parts are trimmed first. Category " Item " with property "Name" gives "Item.Name".
        /// An empty category gives just "Name", and a blank or null property gives an empty string
        /// whatever the category is.
        /// </summary>
        public static string BuildReadablePropertyPath(string categoryName, string propertyName)
        {
            var property = propertyName?.Trim() ?? string.Empty;
            if (property.Length == 0)
            {
                return string.Empty;
            }

            var category = categoryName?.Trim() ?? string.Empty;
            return category.Length == 0 ? property : category + "." + property;
        }

        public static string BuildSourcePropertySetName(string sourceKey)
        {
            // A null, empty or whitespace key falls back to the fixed set name. Any other key is
            // used trimmed.
            return string.IsNullOrWhiteSpace(sourceKey) ? "Navisworks Properties" : sourceKey.Trim();
        }

        public static IfcValue CreateNominalValue(NavisPropertyValueRecord record)
        {
            // Each typed kind reads only its own field from the record. Text, and any kind not
            // listed, becomes an IfcLabel built from the display text, with null turned into an
            // empty label.
            return record.Kind switch
            {
                NavisPropertyValueKind.Boolean => new IfcBoolean(record.BooleanValue),
                NavisPropertyValueKind.Integer => new IfcInteger(record.IntegerValue),
                NavisPropertyValueKind.Real => new IfcReal(record.NumericValue),
                NavisPropertyValueKind.Length => new IfcLengthMeasure(record.NumericValue),
                NavisPropertyValueKind.Area => new IfcAreaMeasure(record.NumericValue),
                NavisPropertyValueKind.Volume => new IfcVolumeMeasure(record.NumericValue),
                NavisPropertyValueKind.DateTime => new IfcDateTime(record.DateTimeValue.ToString("s", CultureInfo.InvariantCulture)),
                _ => new IfcLabel(record.DisplayValue ?? string.Empty)
            };
        }
    }
}
