// Small replacement for the xBIM toolkit (not the real library): the IFC4 representation
// entities (contexts, product shapes, shape representations).
using System.Collections.Generic;
using Xbim.Common;
using Xbim.Ifc4.GeometryResource;
using Xbim.Ifc4.MeasureResource;

namespace Xbim.Ifc4.RepresentationResource
{
    /// <summary>
    /// WorldCoordinateSystem is limited to IfcAxis2Placement3D here, where the xBIM toolkit takes
    /// the IfcAxis2Placement select, which also admits 2D placements. The aggregates are plain
    /// List&lt;T&gt; collections.
    /// </summary>
    public abstract class IfcRepresentationContext : PersistEntity
    {
        [IfcAttribute(1)]
        public IfcLabel? ContextIdentifier { get; set; }

        [IfcAttribute(2)]
        public IfcLabel? ContextType { get; set; }
    }

    public class IfcGeometricRepresentationContext : IfcRepresentationContext
    {
        [IfcAttribute(1)]
        public IfcDimensionCount CoordinateSpaceDimension { get; set; }

        [IfcAttribute(2)]
        public IfcReal? Precision { get; set; }

        [IfcAttribute(3)]
        public IfcAxis2Placement3D WorldCoordinateSystem { get; set; }

        [IfcAttribute(4)]
        public IfcDirection TrueNorth { get; set; }
    }

    public abstract class IfcProductRepresentation : PersistEntity
    {
        [IfcAttribute(1)]
        public IfcLabel? Name { get; set; }

        [IfcAttribute(2)]
        public IfcText? Description { get; set; }

        [IfcAttribute(3)]
        public List<IfcRepresentation> Representations { get; } = new List<IfcRepresentation>();
    }

    public class IfcProductDefinitionShape : IfcProductRepresentation
    {
    }

    public abstract class IfcRepresentation : PersistEntity
    {
        [IfcAttribute(1)]
        public IfcRepresentationContext ContextOfItems { get; set; }

        [IfcAttribute(2)]
        public IfcLabel? RepresentationIdentifier { get; set; }

        [IfcAttribute(3)]
        public IfcLabel? RepresentationType { get; set; }

        [IfcAttribute(4)]
        public List<IfcRepresentationItem> Items { get; } = new List<IfcRepresentationItem>();
    }

    public abstract class IfcShapeModel : IfcRepresentation
    {
    }

    public class IfcShapeRepresentation : IfcShapeModel
    {
    }
}
