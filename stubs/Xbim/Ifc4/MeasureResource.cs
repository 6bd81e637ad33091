// Small replacement for the xBIM toolkit (not the real library): the IFC4 unit entities
// (named, SI and conversion-based units, measures with units, dimensions). IfcUnitAssignment
// has its own file, the value types are in ValueTypes.cs.
using Xbim.Common;
using Xbim.Ifc4.Interfaces;

namespace Xbim.Ifc4.MeasureResource
{
    // The IFC select of units (only named units are modelled).
    public interface IfcUnit
    {
    }

    public abstract class IfcNamedUnit : PersistEntity, IfcUnit
    {
        [IfcAttribute(1)]
        public IfcDimensionalExponents Dimensions { get; set; }

        [IfcAttribute(2)]
        public IfcUnitEnum UnitType { get; set; }

        public abstract string FullName { get; }
    }

    [IfcDerived(nameof(IfcNamedUnit.Dimensions))]
    public class IfcSIUnit : IfcNamedUnit
    {
        [IfcAttribute(1)]
        public IfcSIPrefix? Prefix { get; set; }

        [IfcAttribute(2)]
        public IfcSIUnitName Name { get; set; }

        public override string FullName => (Prefix?.ToString() ?? string.Empty) + Name;
    }

    public class IfcConversionBasedUnit : IfcNamedUnit
    {
        [IfcAttribute(1)]
        public IfcLabel Name { get; set; }

        [IfcAttribute(2)]
        public IfcMeasureWithUnit ConversionFactor { get; set; }

        public override string FullName => Name.ToString();
    }

    public class IfcMeasureWithUnit : PersistEntity
    {
        [IfcAttribute(1)]
        public IfcValue ValueComponent { get; set; }

        [IfcAttribute(2)]
        public IfcUnit UnitComponent { get; set; }
    }

    public class IfcDimensionalExponents : PersistEntity
    {
        [IfcAttribute(1)]
        public long LengthExponent { get; set; }

        [IfcAttribute(2)]
        public long MassExponent { get; set; }

        [IfcAttribute(3)]
        public long TimeExponent { get; set; }

        [IfcAttribute(4)]
        public long ElectricCurrentExponent { get; set; }

        [IfcAttribute(5)]
        public long ThermodynamicTemperatureExponent { get; set; }

        [IfcAttribute(6)]
        public long AmountOfSubstanceExponent { get; set; }

        [IfcAttribute(7)]
        public long LuminousIntensityExponent { get; set; }
    }
}
