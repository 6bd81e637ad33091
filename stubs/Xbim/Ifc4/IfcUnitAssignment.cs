// Small replacement for the xBIM toolkit (not the real library): the IFC4 unit assignment of a
// project, with the helpers that set its units.
using System.Collections.Generic;
using System.Linq;
using Xbim.Common;
using Xbim.Ifc4.Interfaces;

namespace Xbim.Ifc4.MeasureResource
{
    /// <summary>
    /// Units is a plain List&lt;T&gt; here, where the xBIM toolkit exposes an IItemSet&lt;T&gt;.
    /// Both helpers first remove any named unit of the same type, so at most one such unit stays
    /// assigned per unit type.
    /// </summary>
    public class IfcUnitAssignment : PersistEntity
    {
        private static readonly Dictionary<ConversionBasedUnit, double> MetresPerConversionUnit = new Dictionary<ConversionBasedUnit, double>
        {
            [ConversionBasedUnit.INCH] = 0.0254,
            [ConversionBasedUnit.FOOT] = 0.3048,
            [ConversionBasedUnit.YARD] = 0.9144,
            [ConversionBasedUnit.MILE] = 1609.344
        };

        [IfcAttribute(1)]
        public List<IfcUnit> Units { get; } = new List<IfcUnit>();

        public string LengthUnitName => FindNamedUnit(IfcUnitEnum.LENGTHUNIT)?.FullName;

        public void SetOrChangeSiUnit(IfcUnitEnum unitType, IfcSIUnitName name, IfcSIPrefix? prefix)
        {
            RemoveNamedUnit(unitType);
            Units.Add(Model.Instances.New<IfcSIUnit>(unit =>
            {
                unit.UnitType = unitType;
                unit.Name = name;
                unit.Prefix = prefix;
            }));
        }

        // The unit is named after the enum value, with its factor in unprefixed metres and
        // dimensions of length 1.
        public void SetOrChangeConversionUnit(IfcUnitEnum unitType, ConversionBasedUnit unit)
        {
            RemoveNamedUnit(unitType);
            var instances = Model.Instances;
            Units.Add(instances.New<IfcConversionBasedUnit>(conversionUnit =>
            {
                conversionUnit.UnitType = unitType;
                conversionUnit.Name = unit.ToString();
                conversionUnit.Dimensions = instances.New<IfcDimensionalExponents>(dimensions => dimensions.LengthExponent = 1);
                conversionUnit.ConversionFactor = instances.New<IfcMeasureWithUnit>(measure =>
                {
                    measure.ValueComponent = new IfcLengthMeasure(MetresPerConversionUnit[unit]);
                    measure.UnitComponent = instances.New<IfcSIUnit>(metre =>
                    {
                        metre.UnitType = IfcUnitEnum.LENGTHUNIT;
                        metre.Name = IfcSIUnitName.METRE;
                    });
                });
            }));
        }

        private IfcNamedUnit FindNamedUnit(IfcUnitEnum unitType)
        {
            return Units.OfType<IfcNamedUnit>().FirstOrDefault(unit => unit.UnitType == unitType);
        }

        private void RemoveNamedUnit(IfcUnitEnum unitType)
        {
            var existing = FindNamedUnit(unitType);
            if (existing != null)
            {
                Units.Remove(existing);
                Model.Delete(existing);
            }
        }
    }
}
