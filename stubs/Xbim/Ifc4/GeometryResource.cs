// Small replacement for the xBIM toolkit (not the real library): the IFC4 geometry entities
// (representation items, points, directions, placements).
using System.Collections.Generic;
using Xbim.Common;
using Xbim.Ifc4.Interfaces;
using Xbim.Ifc4.MeasureResource;

namespace Xbim.Ifc4.GeometryResource
{
    /// <summary>
    /// Coordinates and DirectionRatios are plain List&lt;T&gt; here, where the xBIM toolkit exposes
    /// IItemSet&lt;T&gt; sets.
    /// </summary>
    public abstract class IfcRepresentationItem : PersistEntity, IIfcRepresentationItem
    {
    }

    public abstract class IfcGeometricRepresentationItem : IfcRepresentationItem
    {
    }

    public class IfcCartesianPoint : IfcGeometricRepresentationItem
    {
        [IfcAttribute(1)]
        public List<IfcLengthMeasure> Coordinates { get; } = new List<IfcLengthMeasure>();
    }

    public class IfcDirection : IfcGeometricRepresentationItem
    {
        [IfcAttribute(1)]
        public List<IfcReal> DirectionRatios { get; } = new List<IfcReal>();
    }

    public abstract class IfcPlacement : IfcGeometricRepresentationItem
    {
        [IfcAttribute(1)]
        public IfcCartesianPoint Location { get; set; }
    }

    public class IfcAxis2Placement3D : IfcPlacement
    {
        [IfcAttribute(1)]
        public IfcDirection Axis { get; set; }

        [IfcAttribute(2)]
        public IfcDirection RefDirection { get; set; }
    }
}
