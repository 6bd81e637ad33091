/*
 * Converts a g4 DMesh3 into IFC4 geometry inside an xbim model. Every live vertex becomes one
 * point of a single IfcCartesianPointList3D, and every triangle becomes a 1-based index triple of
 * an IfcTriangulatedFaceSet. A separate call links that face set to a colour and transparency
 * through a styled item. Every entity is created through model.Instances, so each one belongs to
 * the model that is passed in.
 */
using System;
using System.Collections.Generic;
using g4;
using Xbim.Ifc;
using Xbim.Ifc4.GeometricModelResource;
using Xbim.Ifc4.Interfaces;
using Xbim.Ifc4.MeasureResource;
using Xbim.Ifc4.PresentationAppearanceResource;

namespace DWGExporter
{
    internal static class IFCTriangulationBuilder
    {
        /// <summary>
        /// Coordinates may be snapped to the given precision before they are stored. The face set
        /// is returned unattached, and the caller places it into a representation.
        /// </summary>
        public static IfcTriangulatedFaceSet BuildIfcTriangulatedFaceSet(IfcStore model, DMesh3 mesh, double? precision)
        {
            var pointList = model.Instances.New<IfcCartesianPointList3D>();
            // CoordIndex is 1-based into the point list, whatever the mesh's own vertex ids are.
            var pointNumberByVertex = new Dictionary<int, int>();
            // VertexIndices skips removed vertices, so mesh ids may have gaps. For example, live
            // vertices 0, 2 and 5 become points 1, 2 and 3.
            foreach (var vertexIndex in mesh.VertexIndices())
            {
                var vertex = mesh.GetVertex(vertexIndex);
                pointList.CoordList.Add(new List<IfcLengthMeasure>
                {
                    new IfcLengthMeasure(Round(vertex.x, precision)),
                    new IfcLengthMeasure(Round(vertex.y, precision)),
                    new IfcLengthMeasure(Round(vertex.z, precision))
                });
                // Right after the Add, Count equals the 1-based number of the point just added.
                pointNumberByVertex[vertexIndex] = pointList.CoordList.Count;
            }

            var faceSet = model.Instances.New<IfcTriangulatedFaceSet>();
            faceSet.Coordinates = pointList;
            foreach (var triangleIndex in mesh.TriangleIndices())
            {
                var triangle = mesh.GetTriangle(triangleIndex);
                // The a, b, c order of each triangle is kept, so the face winding follows the
                // mesh.
                faceSet.CoordIndex.Add(new List<IfcPositiveInteger>
                {
                    new IfcPositiveInteger(pointNumberByVertex[triangle.a]),
                    new IfcPositiveInteger(pointNumberByVertex[triangle.b]),
                    new IfcPositiveInteger(pointNumberByVertex[triangle.c])
                });
            }

            return faceSet;
        }

        /// <summary>
        /// Builds a colour, a rendering, a surface style and a styled item, in that chain, and
        /// points the styled item at the face set. Nothing is returned, because the styled item
        /// ties itself to the face set inside the model.
        /// </summary>
        public static void AttachColorToFaceSet(
            IfcStore model,
            IfcTriangulatedFaceSet faceSet,
            float red,
            float green,
            float blue,
            double transparency,
            Action<string> log)
        {
            var colour = model.Instances.New<IfcColourRgb>();
            colour.Red = new IfcNormalisedRatioMeasure(red);
            colour.Green = new IfcNormalisedRatioMeasure(green);
            colour.Blue = new IfcNormalisedRatioMeasure(blue);

            var rendering = model.Instances.New<IfcSurfaceStyleRendering>();
            rendering.SurfaceColour = colour;
            // In IFC, a transparency of 0 is opaque and 1 is fully clear.
            rendering.Transparency = new IfcNormalisedRatioMeasure(transparency);
            rendering.ReflectanceMethod = IfcReflectanceMethodEnum.NOTDEFINED;

            var surfaceStyle = model.Instances.New<IfcSurfaceStyle>();
            // BOTH applies the style to either side, so faces show their colour whatever their
            // winding is.
            surfaceStyle.Side = IfcSurfaceSide.BOTH;
            surfaceStyle.Styles.Add(rendering);

            var styledItem = model.Instances.New<IfcStyledItem>();
            styledItem.Item = faceSet;
            styledItem.Styles.Add(surfaceStyle);

            // The log callback is optional. A null callback skips the message.
            log?.Invoke($"Attached surface style RGB=({red:F5},{green:F5},{blue:F5}), transparency={transparency:F5}.");
        }

        private static double Round(double value, double? precision)
        {
            // Snaps to the nearest multiple of the precision; no precision (or a non-positive one) keeps the value.
            if (!precision.HasValue || precision.Value <= 0)
            {
                return value;
            }

            // Math.Round rounds halves to even. For example, 2.5 at precision 1 gives 2, and 1.234
            // at precision 0.01 gives about 1.23.
            return Math.Round(value / precision.Value) * precision.Value;
        }
    }
}
