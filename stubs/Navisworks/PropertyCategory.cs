// Stand-in for the Navisworks host API (not the real product): a named category of an item's
// properties.
using System.Collections.Generic;

namespace Autodesk.Navisworks.Api
{
    public class PropertyCategory
    {
        public PropertyCategory(string displayName, params DataProperty[] properties)
        {
            DisplayName = displayName;
            Properties = properties;
        }

        public string DisplayName { get; }

        public IEnumerable<DataProperty> Properties { get; }
    }
}
