// Stand-in for the Navisworks host API (not the real product): linear units.
namespace Autodesk.Navisworks.Api
{
    public enum Units
    {
        Meters,
        Centimeters,
        Millimeters,
        Feet,
        Inches,
        Yards,
        Kilometers,
        Micrometers,
        Miles,
        Mils,
        Microinches
    }
}
