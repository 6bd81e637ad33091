// Small replacement for the xBIM toolkit (not the real library): the IFC4 tessellated geometry
// (point lists and triangulated face sets).
using System.Collections.Generic;
using Xbim.Common;
using Xbim.Ifc4.GeometryResource;
using Xbim.Ifc4.MeasureResource;

namespace Xbim.Ifc4.GeometricModelResource
{
    /// <summary>
    /// The aggregate attributes here are plain nested List&lt;T&gt; collections, where the xBIM
    /// toolkit exposes IItemSet&lt;T&gt; sets.
    /// </summary>
    public abstract class IfcTessellatedItem : IfcGeometricRepresentationItem
    {
    }

    public abstract class IfcCartesianPointList : IfcGeometricRepresentationItem
    {
    }

    public class IfcCartesianPointList3D : IfcCartesianPointList
    {
        [IfcAttribute(1)]
        public List<List<IfcLengthMeasure>> CoordList { get; } = new List<List<IfcLengthMeasure>>();
    }

    public abstract class IfcTessellatedFaceSet : IfcTessellatedItem
    {
        [IfcAttribute(1)]
        public IfcCartesianPointList3D Coordinates { get; set; }
    }

    public class IfcTriangulatedFaceSet : IfcTessellatedFaceSet
    {
        [IfcAttribute(1, Optional = true)]
        public List<List<IfcParameterValue>> Normals { get; } = new List<List<IfcParameterValue>>();

        [IfcAttribute(2)]
        public IfcBoolean? Closed { get; set; }

        [IfcAttribute(3)]
        public List<List<IfcPositiveInteger>> CoordIndex { get; } = new List<List<IfcPositiveInteger>>();

        [IfcAttribute(4, Optional = true)]
        public List<IfcPositiveInteger> PnIndex { get; } = new List<IfcPositiveInteger>();
    }
}
