// Stand-in for the Navisworks host API (not the real product): a named property value.
namespace Autodesk.Navisworks.Api
{
    public class DataProperty
    {
        public DataProperty(string displayName, VariantData value)
        {
            DisplayName = displayName;
            Value = value;
        }

        public string DisplayName { get; }

        public VariantData Value { get; }
    }
}
