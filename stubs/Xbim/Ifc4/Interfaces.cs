// Small replacement for the xBIM toolkit (not the real library): the IFC4 enumerations and the
// entity interfaces the callers use.
using Xbim.Common;
using Xbim.Ifc4.UtilityResource;

namespace Xbim.Ifc4.Interfaces
{
    /// <summary>
    /// IIfcRoot here declares only GlobalId, and IIfcRepresentationItem declares nothing of its
    /// own. The xBIM interfaces expose all of the entity's attributes.
    /// </summary>
    public interface IIfcRoot : IPersistEntity
    {
        IfcGloballyUniqueId GlobalId { get; }
    }

    public interface IIfcRepresentationItem : IPersistEntity
    {
    }

    public enum IfcUnitEnum
    {
        ABSORBEDDOSEUNIT,
        AMOUNTOFSUBSTANCEUNIT,
        AREAUNIT,
        DOSEEQUIVALENTUNIT,
        ELECTRICCAPACITANCEUNIT,
        ELECTRICCHARGEUNIT,
        ELECTRICCONDUCTANCEUNIT,
        ELECTRICCURRENTUNIT,
        ELECTRICRESISTANCEUNIT,
        ELECTRICVOLTAGEUNIT,
        ENERGYUNIT,
        FORCEUNIT,
        FREQUENCYUNIT,
        ILLUMINANCEUNIT,
        INDUCTANCEUNIT,
        LENGTHUNIT,
        LUMINOUSFLUXUNIT,
        LUMINOUSINTENSITYUNIT,
        MAGNETICFLUXDENSITYUNIT,
        MAGNETICFLUXUNIT,
        MASSUNIT,
        PLANEANGLEUNIT,
        POWERUNIT,
        PRESSUREUNIT,
        RADIOACTIVITYUNIT,
        SOLIDANGLEUNIT,
        THERMODYNAMICTEMPERATUREUNIT,
        TIMEUNIT,
        VOLUMEUNIT,
        USERDEFINED
    }

    public enum IfcSIUnitName
    {
        AMPERE,
        BECQUEREL,
        CANDELA,
        COULOMB,
        CUBIC_METRE,
        DEGREE_CELSIUS,
        FARAD,
        GRAM,
        GRAY,
        HENRY,
        HERTZ,
        JOULE,
        KELVIN,
        LUMEN,
        LUX,
        METRE,
        MOLE,
        NEWTON,
        OHM,
        PASCAL,
        RADIAN,
        SECOND,
        SIEMENS,
        SIEVERT,
        SQUARE_METRE,
        STERADIAN,
        TESLA,
        VOLT,
        WATT,
        WEBER
    }

    public enum IfcSIPrefix
    {
        EXA,
        PETA,
        TERA,
        GIGA,
        MEGA,
        KILO,
        HECTO,
        DECA,
        DECI,
        CENTI,
        MILLI,
        MICRO,
        NANO,
        PICO,
        FEMTO,
        ATTO
    }

    // Not an IFC type: the imperial length units IfcUnitAssignment.SetOrChangeConversionUnit writes.
    public enum ConversionBasedUnit
    {
        INCH,
        FOOT,
        YARD,
        MILE
    }

    public enum IfcSurfaceSide
    {
        POSITIVE,
        NEGATIVE,
        BOTH
    }

    public enum IfcReflectanceMethodEnum
    {
        BLINN,
        FLAT,
        GLASS,
        MATT,
        METAL,
        MIRROR,
        PHONG,
        PLASTIC,
        STRAUSS,
        NOTDEFINED
    }

    public enum IfcBuildingElementProxyTypeEnum
    {
        COMPLEX,
        ELEMENT,
        PARTIAL,
        PROVISIONFORVOID,
        PROVISIONFORSPACE,
        USERDEFINED,
        NOTDEFINED
    }
}
