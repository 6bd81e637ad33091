// Small replacement for the xBIM toolkit (not the real library): the IFC4 kernel entities
// (roots, objects, relationships, property set definitions). IfcProject has its own file.
using System.Collections.Generic;
using Xbim.Common;
using Xbim.Ifc4.Interfaces;
using Xbim.Ifc4.MeasureResource;
using Xbim.Ifc4.PropertyResource;
using Xbim.Ifc4.RepresentationResource;
using Xbim.Ifc4.UtilityResource;

namespace Xbim.Ifc4.Kernel
{
    /// <summary>
    /// OwnerHistory and ObjectPlacement accept any IPersistEntity here, where the xBIM toolkit
    /// types them as IfcOwnerHistory and IfcObjectPlacement. The aggregates are plain List&lt;T&gt;
    /// collections rather than IItemSet&lt;T&gt;.
    /// </summary>
    public abstract class IfcRoot : PersistEntity, IIfcRoot
    {
        [IfcAttribute(1)]
        public IfcGloballyUniqueId GlobalId { get; set; }

        [IfcAttribute(2)]
        public IPersistEntity OwnerHistory { get; set; }

        [IfcAttribute(3)]
        public IfcLabel? Name { get; set; }

        [IfcAttribute(4)]
        public IfcText? Description { get; set; }
    }

    public abstract class IfcObjectDefinition : IfcRoot
    {
    }

    public abstract class IfcObject : IfcObjectDefinition
    {
        [IfcAttribute(1)]
        public IfcLabel? ObjectType { get; set; }
    }

    public abstract class IfcProduct : IfcObject
    {
        [IfcAttribute(1)]
        public IPersistEntity ObjectPlacement { get; set; }

        [IfcAttribute(2)]
        public IfcProductRepresentation Representation { get; set; }
    }

    public abstract class IfcContext : IfcObjectDefinition
    {
        [IfcAttribute(1)]
        public IfcLabel? ObjectType { get; set; }

        [IfcAttribute(2)]
        public IfcLabel? LongName { get; set; }

        [IfcAttribute(3)]
        public IfcLabel? Phase { get; set; }

        [IfcAttribute(4, Optional = true)]
        public List<IfcRepresentationContext> RepresentationContexts { get; } = new List<IfcRepresentationContext>();

        [IfcAttribute(5)]
        public IfcUnitAssignment UnitsInContext { get; set; }
    }

    public abstract class IfcRelationship : IfcRoot
    {
    }

    public abstract class IfcRelDecomposes : IfcRelationship
    {
    }

    public class IfcRelAggregates : IfcRelDecomposes
    {
        [IfcAttribute(1)]
        public IfcObjectDefinition RelatingObject { get; set; }

        [IfcAttribute(2)]
        public List<IfcObjectDefinition> RelatedObjects { get; } = new List<IfcObjectDefinition>();
    }

    public abstract class IfcRelDefines : IfcRelationship
    {
    }

    public class IfcRelDefinesByProperties : IfcRelDefines
    {
        [IfcAttribute(1)]
        public List<IfcObjectDefinition> RelatedObjects { get; } = new List<IfcObjectDefinition>();

        [IfcAttribute(2)]
        public IfcPropertySetDefinitionSelect RelatingPropertyDefinition { get; set; }
    }

    // The IFC select of what a property relationship relates: a property set definition (or a
    // set of them, not modelled here).
    public interface IfcPropertySetDefinitionSelect
    {
    }

    public abstract class IfcPropertyDefinition : IfcRoot
    {
    }

    public abstract class IfcPropertySetDefinition : IfcPropertyDefinition, IfcPropertySetDefinitionSelect
    {
    }

    public class IfcPropertySet : IfcPropertySetDefinition
    {
        [IfcAttribute(1)]
        public List<IfcProperty> HasProperties { get; } = new List<IfcProperty>();
    }
}
