/*
 * Converts Navisworks linear units into millimetre factors and builds the unit context the
 * exporter uses. GetCurrentLinearUnitContext reads the active document's unit and the global
 * display options. Both factors come from TryGetLinearToMillimeterFactor, applied to the enum
 * value's name. That method checks a table of imperial names first, then splits an SI prefix off a
 * metre suffix.
 */
using System;
using System.Collections.Generic;
using Autodesk.Navisworks.Api;
using NavisworksApplication = Autodesk.Navisworks.Api.Application;

namespace DWGExporter
{
    internal static class UnitUtils
    {
        /// <summary>
        /// Millimetres per unit, keyed without regard to case. Both singular and plural forms are
        /// listed, so enum names such as "Feet" and plain names both match.
        /// </summary>
        private static readonly Dictionary<string, double> NamedUnitsToMillimeters = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            ["foot"] = 304.8,
            ["feet"] = 304.8,
            ["inch"] = 25.4,
            ["inches"] = 25.4,
            ["yard"] = 914.4,
            ["yards"] = 914.4,
            ["mile"] = 1609344.0,
            ["miles"] = 1609344.0,
            ["mil"] = 0.0254,
            ["mils"] = 0.0254,
            ["microinch"] = 0.0000254,
            ["microinches"] = 0.0000254
        };

        /// <summary>
        /// The empty key lets a bare "meter" or "METRE" match with factor 1.
        /// </summary>
        private static readonly Dictionary<string, double> SiPrefixFactors = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            [string.Empty] = 1.0,
            ["exa"] = 1E18,
            ["peta"] = 1E15,
            ["tera"] = 1E12,
            ["giga"] = 1E9,
            ["mega"] = 1E6,
            ["kilo"] = 1E3,
            ["hecto"] = 1E2,
            ["deca"] = 1E1,
            ["deci"] = 1E-1,
            ["centi"] = 1E-2,
            ["milli"] = 1E-3,
            ["micro"] = 1E-6,
            ["nano"] = 1E-9,
            ["pico"] = 1E-12,
            ["femto"] = 1E-15,
            ["atto"] = 1E-18
        };

        // Longest first, so the plural is removed whole.
        private static readonly string[] MetreSuffixes = { "metres", "meters", "metre", "meter" };

        public static NavisLinearUnitContext GetCurrentLinearUnitContext()
        {
            var document = NavisworksApplication.ActiveDocument;
            // With no open document, the document unit is taken to be millimetres.
            var documentUnit = document != null ? document.Units : Units.Millimeters;
            var displayUnit = GlobalOptions.DisplayLinearUnits;
            // A negative decimal count is clamped to 0.
            var decimalPlaces = Math.Max(GlobalOptions.DisplayLinearDecimalPlaces, 0);
            return new NavisLinearUnitContext
            {
                DocumentUnit = documentUnit,
                DocumentUnitDisplayName = documentUnit.ToString(),
                DocumentUnitToMillimeters = GetMillimetersPerUnit(documentUnit),
                DisplayUnit = displayUnit,
                DisplayUnitDisplayName = displayUnit.ToString(),
                DisplayUnitToMillimeters = GetMillimetersPerUnit(displayUnit),
                DisplayLabel = GetAbbreviation(displayUnit),
                DisplayFormat = decimalPlaces > 0 ? "0." + new string('0', decimalPlaces) : "0"
            };
        }

        /// <summary>
        /// Accepts Navisworks unit names (singular or plural), IFC unit names and any SI prefix
        /// before METRE or METER, ignoring case. Other names, such as "SQUARE_METRE", are refused.
        /// </summary>
        public static bool TryGetLinearToMillimeterFactor(string name, out double factor)
        {
            factor = 0;
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            var normalizedName = name.Trim();
            if (NamedUnitsToMillimeters.TryGetValue(normalizedName, out factor))
            {
                return true;
            }

            foreach (var suffix in MetreSuffixes)
            {
                // For example, "Kilometers" does not end with "metres" but does end with "meters",
                // leaving prefix "Kilo", so the factor is 1000 × 1E3 = 1,000,000 mm. "MILLIMETRE"
                // gives 1000 × 1E-3 = 1. "SQUARE_METRE" leaves "SQUARE_", which is not a prefix,
                // so it is refused.
                if (normalizedName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) &&
                    SiPrefixFactors.TryGetValue(normalizedName.Substring(0, normalizedName.Length - suffix.Length), out var prefixFactor))
                {
                    factor = 1000.0 * prefixFactor;
                    return true;
                }
            }

            factor = 0;
            return false;
        }

        private static double GetMillimetersPerUnit(Units unit)
        {
            // A unit name that cannot be parsed falls back to 1, which treats it as millimetres.
            return TryGetLinearToMillimeterFactor(unit.ToString(), out var factor) ? factor : 1.0;
        }

        private static string GetAbbreviation(Units unit)
        {
            // Units not listed here show their enum name instead of an abbreviation.
            return unit switch
            {
                Units.Meters => "m",
                Units.Centimeters => "cm",
                Units.Millimeters => "mm",
                Units.Feet => "ft",
                Units.Inches => "in",
                Units.Yards => "yd",
                Units.Kilometers => "km",
                Units.Micrometers => "µm",
                Units.Miles => "mi",
                Units.Mils => "mil",
                Units.Microinches => "µin",
                _ => unit.ToString()
            };
        }
    }
}
