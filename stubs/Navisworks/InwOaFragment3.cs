// Stand-in for the Navisworks host API (not the real product), COM interop: a geometry fragment
// with its local triangles and local-to-world transform.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Navisworks.Api.Interop.ComApi
{
    public class InwOaFragment3
    {
        // triangleIndices are flat triples, 0-based into localVertices.
        public InwOaFragment3(Transform3D localToWorld, Point3D[] localVertices, int[] triangleIndices)
        {
            LocalToWorld = localToWorld;
            LocalVertices = localVertices;
            TriangleIndices = triangleIndices;
        }

        internal Transform3D LocalToWorld { get; }

        internal Point3D[] LocalVertices { get; }

        internal int[] TriangleIndices { get; }

        // Set when the fragment is handed to a ModelGeometry.
        internal ModelGeometry Geometry { get; set; }

        // Coordinates are fragment-local; the colour (the owning geometry's ActiveColor) is given
        // only when eCOLOR is asked for.
        public void GenerateSimplePrimitives(nwEVertexProperty properties, InwSimplePrimitivesCB callback)
        {
            var withColor = (properties & nwEVertexProperty.eCOLOR) != 0 && Geometry != null;
            for (var i = 0; i + 2 < TriangleIndices.Length; i += 3)
            {
                callback.Triangle(
                    CreateVertex(TriangleIndices[i], withColor),
                    CreateVertex(TriangleIndices[i + 1], withColor),
                    CreateVertex(TriangleIndices[i + 2], withColor));
            }
        }

        // 1-based, column-major: element (row, column) at 1 + column * 4 + row, the translation
        // at 13..15, index 16 = 1 and the rest of the bottom row (4, 8, 12) left at 0.
        public InwLTransform3f GetLocalToWorldMatrix()
        {
            var matrix = Array.CreateInstance(typeof(double), new[] { 16 }, new[] { 1 });
            for (var row = 0; row < 3; row++)
            {
                for (var column = 0; column < 3; column++)
                {
                    matrix.SetValue(LocalToWorld.Linear.Get(row, column), 1 + column * 4 + row);
                }
            }

            matrix.SetValue(LocalToWorld.Translation.X, 13);
            matrix.SetValue(LocalToWorld.Translation.Y, 14);
            matrix.SetValue(LocalToWorld.Translation.Z, 15);
            matrix.SetValue(1.0, 16);
            return new InwLTransform3f { Matrix = matrix };
        }

        public InwLBox3f GetWorldBox()
        {
            var box = BoundingBox3D.Enclosing(WorldVertices());
            return new InwLBox3f
            {
                IsEmpty = box.IsEmpty,
                min_pos = new InwLPos3f { data1 = box.Min.X, data2 = box.Min.Y, data3 = box.Min.Z },
                max_pos = new InwLPos3f { data1 = box.Max.X, data2 = box.Max.Y, data3 = box.Max.Z }
            };
        }

        internal IEnumerable<Point3D> WorldVertices()
        {
            return LocalVertices.Select(LocalToWorld.Apply);
        }

        private InwSimpleVertex CreateVertex(int vertexIndex, bool withColor)
        {
            var point = LocalVertices[vertexIndex];
            var coord = Array.CreateInstance(typeof(float), new[] { 3 }, new[] { 1 });
            coord.SetValue((float)point.X, 1);
            coord.SetValue((float)point.Y, 2);
            coord.SetValue((float)point.Z, 3);

            Array color = null;
            if (withColor)
            {
                color = Array.CreateInstance(typeof(float), new[] { 4 }, new[] { 1 });
                color.SetValue((float)Geometry.ActiveColor.R, 1);
                color.SetValue((float)Geometry.ActiveColor.G, 2);
                color.SetValue((float)Geometry.ActiveColor.B, 3);
                color.SetValue(1f, 4);
            }

            return new InwSimpleVertex { coord = coord, color = color };
        }
    }

    [Flags]
    public enum nwEVertexProperty
    {
        eNONE = 0,
        eCOLOR = 2
    }
}
