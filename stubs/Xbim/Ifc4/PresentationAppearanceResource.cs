// Small replacement for the xBIM toolkit (not the real library): the IFC4 presentation
// entities (styled items, surface styles, colours).
using System.Collections.Generic;
using Xbim.Common;
using Xbim.Ifc4.GeometryResource;
using Xbim.Ifc4.Interfaces;
using Xbim.Ifc4.MeasureResource;

namespace Xbim.Ifc4.PresentationAppearanceResource
{
    // The IFC select of what a styled item holds: a presentation style or an assignment of them.
    public interface IfcStyleAssignmentSelect
    {
    }

    // The IFC select of what a surface style holds (shading and rendering here).
    public interface IfcSurfaceStyleElementSelect
    {
    }

    public class IfcStyledItem : IfcRepresentationItem
    {
        [IfcAttribute(1)]
        public IfcRepresentationItem Item { get; set; }

        [IfcAttribute(2)]
        public List<IfcStyleAssignmentSelect> Styles { get; } = new List<IfcStyleAssignmentSelect>();

        [IfcAttribute(3)]
        public IfcLabel? Name { get; set; }
    }

    public abstract class IfcPresentationStyle : PersistEntity, IfcStyleAssignmentSelect
    {
        [IfcAttribute(1)]
        public IfcLabel? Name { get; set; }
    }

    public class IfcSurfaceStyle : IfcPresentationStyle
    {
        [IfcAttribute(1)]
        public IfcSurfaceSide Side { get; set; }

        [IfcAttribute(2)]
        public List<IfcSurfaceStyleElementSelect> Styles { get; } = new List<IfcSurfaceStyleElementSelect>();
    }

    public class IfcSurfaceStyleShading : PersistEntity, IfcSurfaceStyleElementSelect
    {
        [IfcAttribute(1)]
        public IfcColourRgb SurfaceColour { get; set; }

        [IfcAttribute(2)]
        public IfcNormalisedRatioMeasure? Transparency { get; set; }
    }

    // The colour-or-factor attributes hold an IfcColourRgb or an IfcNormalisedRatioMeasure, and
    // SpecularHighlight a specular exponent or roughness (not modelled: kept as read).
    public class IfcSurfaceStyleRendering : IfcSurfaceStyleShading
    {
        [IfcAttribute(1)]
        public object DiffuseColour { get; set; }

        [IfcAttribute(2)]
        public object TransmissionColour { get; set; }

        [IfcAttribute(3)]
        public object DiffuseTransmissionColour { get; set; }

        [IfcAttribute(4)]
        public object ReflectionColour { get; set; }

        [IfcAttribute(5)]
        public object SpecularColour { get; set; }

        [IfcAttribute(6)]
        public object SpecularHighlight { get; set; }

        [IfcAttribute(7)]
        public IfcReflectanceMethodEnum ReflectanceMethod { get; set; }
    }

    public class IfcPresentationStyleAssignment : PersistEntity, IfcStyleAssignmentSelect
    {
        [IfcAttribute(1)]
        public List<IfcPresentationStyle> Styles { get; } = new List<IfcPresentationStyle>();
    }

    public abstract class IfcColourSpecification : PersistEntity
    {
        [IfcAttribute(1)]
        public IfcLabel? Name { get; set; }
    }

    public class IfcColourRgb : IfcColourSpecification
    {
        [IfcAttribute(1)]
        public IfcNormalisedRatioMeasure Red { get; set; }

        [IfcAttribute(2)]
        public IfcNormalisedRatioMeasure Green { get; set; }

        [IfcAttribute(3)]
        public IfcNormalisedRatioMeasure Blue { get; set; }
    }
}
