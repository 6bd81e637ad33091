// Stand-in for the Navisworks host API (not the real product): the host's global options the
// add-in reads and writes.
namespace Autodesk.Navisworks.Api
{
    public static class GlobalOptions
    {
        // 0 File, 1 Layer, 2 First Object, 3 Last Object, 4 Last Unique, 5 Geometry.
        public static int SelectionResolution { get; set; } = 2;

        public static Units DisplayLinearUnits { get; set; } = Units.Meters;

        public static int DisplayLinearDecimalPlaces { get; set; } = 3;
    }
}
