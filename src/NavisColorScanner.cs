using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace DWGExporter
{
    internal static class NavisColorScanner
    {
        private static readonly Regex NumberPattern = new Regex(@"\d+(?:\.\d+)?", RegexOptions.CultureInvariant);

        /// <summary>
        /// Finds the first property whose name mentions a colour and whose text holds at least three
        /// numbers, e.g. "0.8, 0.2, 0.1", "RGB(204, 51, 25)" or "R:204 G:51 B:25". The numbers are
        /// returned as written; the caller decides between the 0–1 and 0–255 scales.
        /// </summary>
        public static bool TryFindRGBInNavisProps(Dictionary<string, Dictionary<string, string>> props, out float red, out float green, out float blue)
        {
            foreach (var category in props)
            {
                foreach (var property in category.Value)
                {
                    if (property.Key.IndexOf("color", StringComparison.OrdinalIgnoreCase) < 0 &&
                        property.Key.IndexOf("colour", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    var numbers = NumberPattern.Matches(property.Value ?? string.Empty);
                    if (numbers.Count < 3)
                    {
                        continue;
                    }

                    red = float.Parse(numbers[0].Value, CultureInfo.InvariantCulture);
                    green = float.Parse(numbers[1].Value, CultureInfo.InvariantCulture);
                    blue = float.Parse(numbers[2].Value, CultureInfo.InvariantCulture);
                    return true;
                }
            }

            red = 0;
            green = 0;
            blue = 0;
            return false;
        }
    }
}
