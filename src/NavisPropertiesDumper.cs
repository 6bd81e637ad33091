/*
 * Reads every property of a Navisworks ModelItem into a two-level map: category display name, then
 * property display name, then a typed value record. CollectAllPropertiesDetailed walks the
 * categories and their properties in the order the item lists them. CreateRecord keeps the display
 * text of every value and also stores the typed value for the data types it knows.
 * IFCPropertyAttacher.CreateNominalValue later picks the IFC type from that kind.
 */
using System;
using System.Collections.Generic;
using Autodesk.Navisworks.Api;

namespace DWGExporter
{
    internal sealed class NavisPropertiesDumper
    {
        public Dictionary<string, Dictionary<string, NavisPropertyValueRecord>> CollectAllPropertiesDetailed(ModelItem item)
        {
            // Both levels ignore case. Categories named "Item" and "ITEM" therefore share one
            // inner map, and the key keeps the spelling that came first.
            var categories = new Dictionary<string, Dictionary<string, NavisPropertyValueRecord>>(StringComparer.OrdinalIgnoreCase);
            foreach (var category in item.PropertyCategories)
            {
                // Because same-named categories merge, a property name found in both of them keeps
                // the value from the category listed first.
                if (!categories.TryGetValue(category.DisplayName, out var properties))
                {
                    properties = new Dictionary<string, NavisPropertyValueRecord>(StringComparer.OrdinalIgnoreCase);
                    categories[category.DisplayName] = properties;
                }

                foreach (var property in category.Properties)
                {
                    // A property name repeated within one category keeps its first value.
                    if (!properties.ContainsKey(property.DisplayName))
                    {
                        properties[property.DisplayName] = CreateRecord(property.Value);
                    }
                }
            }

            return categories;
        }

        private static NavisPropertyValueRecord CreateRecord(VariantData value)
        {
            var record = new NavisPropertyValueRecord
            {
                DisplayValue = value.ToDisplayString() ?? string.Empty
            };

            // Only the field that matches the chosen kind is set. The other typed fields keep
            // their defaults.
            switch (value.DataType)
            {
                case VariantDataType.Boolean:
                    record.Kind = NavisPropertyValueKind.Boolean;
                    record.BooleanValue = value.ToBoolean();
                    break;
                case VariantDataType.Int32:
                    record.Kind = NavisPropertyValueKind.Integer;
                    // The 32-bit value widens into the record's long field without loss.
                    record.IntegerValue = value.ToInt32();
                    break;
                case VariantDataType.Double:
                    record.Kind = NavisPropertyValueKind.Real;
                    record.NumericValue = value.ToDouble();
                    break;
                case VariantDataType.DoubleLength:
                    record.Kind = NavisPropertyValueKind.Length;
                    record.NumericValue = value.ToDoubleLength();
                    break;
                case VariantDataType.DoubleArea:
                    record.Kind = NavisPropertyValueKind.Area;
                    record.NumericValue = value.ToDoubleArea();
                    break;
                case VariantDataType.DoubleVolume:
                    record.Kind = NavisPropertyValueKind.Volume;
                    record.NumericValue = value.ToDoubleVolume();
                    break;
                case VariantDataType.DateTime:
                    record.Kind = NavisPropertyValueKind.DateTime;
                    record.DateTimeValue = value.ToDateTime();
                    break;
                // Every other data type becomes Text and carries only its display string.
                default:
                    record.Kind = NavisPropertyValueKind.Text;
                    break;
            }

            return record;
        }
    }
}
