// Small replacement for the xBIM toolkit (not the real library): the IFC4 elements the
// building element proxy derives from.
using Xbim.Common;
using Xbim.Ifc4.Kernel;
using Xbim.Ifc4.MeasureResource;

namespace Xbim.Ifc4.ProductExtension
{
    public abstract class IfcElement : IfcProduct
    {
        [IfcAttribute(1)]
        public IfcIdentifier? Tag { get; set; }
    }

    public abstract class IfcBuildingElement : IfcElement
    {
    }
}
