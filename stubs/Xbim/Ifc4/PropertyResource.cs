// Small replacement for the xBIM toolkit (not the real library): the IFC4 properties held by a
// property set.
using Xbim.Common;
using Xbim.Ifc4.MeasureResource;

namespace Xbim.Ifc4.PropertyResource
{
    public abstract class IfcPropertyAbstraction : PersistEntity
    {
    }

    public abstract class IfcProperty : IfcPropertyAbstraction
    {
        [IfcAttribute(1)]
        public IfcIdentifier Name { get; set; }

        [IfcAttribute(2)]
        public IfcText? Description { get; set; }
    }

    public abstract class IfcSimpleProperty : IfcProperty
    {
    }

    public class IfcPropertySingleValue : IfcSimpleProperty
    {
        [IfcAttribute(1)]
        public IfcValue NominalValue { get; set; }

        [IfcAttribute(2)]
        public IfcUnit Unit { get; set; }
    }
}
