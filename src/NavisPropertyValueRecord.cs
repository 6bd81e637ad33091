/*
 * Describes one property value as a kind plus a value field for that kind. Display text is always
 * kept, and only the field that matches Kind holds real data.
 */
using System;

namespace DWGExporter
{
    internal enum NavisPropertyValueKind
    {
        /// <summary>
        /// Text is the enum's zero value, so a record created without setting Kind counts as text.
        /// </summary>
        Text,
        Boolean,
        Integer,
        Real,
        Length,
        Area,
        Volume,
        DateTime
    }

    internal sealed class NavisPropertyValueRecord
    {
        public NavisPropertyValueKind Kind { get; set; }
        public string DisplayValue { get; set; } = string.Empty;
        public bool BooleanValue { get; set; }
        public long IntegerValue { get; set; }
        public double NumericValue { get; set; }
        public DateTime DateTimeValue { get; set; }

        /// <summary>
        /// Null text gives an empty DisplayValue.
        /// </summary>
        public static NavisPropertyValueRecord FromText(string text)
        {
            return new NavisPropertyValueRecord
            {
                Kind = NavisPropertyValueKind.Text,
                DisplayValue = text ?? string.Empty
            };
        }
    }
}
