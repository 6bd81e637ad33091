// Small replacement for the xBIM toolkit (not the real library): the IFC4 building element
// proxy, the product every exported part becomes.
using Xbim.Common;
using Xbim.Ifc4.Interfaces;
using Xbim.Ifc4.ProductExtension;

namespace Xbim.Ifc4.SharedBldgElements
{
    public class IfcBuildingElementProxy : IfcBuildingElement
    {
        [IfcAttribute(1)]
        public IfcBuildingElementProxyTypeEnum? PredefinedType { get; set; }
    }
}
