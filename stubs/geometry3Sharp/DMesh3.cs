// Small replacement for the geometry3Sharp members the add-in calls (not the real library): a
// triangle mesh with compact, 0-based vertex and triangle ids.
using System;
using System.Collections.Generic;
using System.Linq;

namespace g4
{
    public class DMesh3
    {
        private readonly List<Vector3d> _vertices = new List<Vector3d>();
        private readonly List<Index3i> _triangles = new List<Index3i>();

        // The replacement keeps positions and triangles only: normals, colours, UVs and triangle
        // groups are not stored.
        public DMesh3(bool wantNormals, bool wantColors, bool wantUVs, bool wantTriGroups)
        {
        }

        public int VertexCount => _vertices.Count;

        public int TriangleCount => _triangles.Count;

        public int AppendVertex(Vector3d vertex)
        {
            _vertices.Add(vertex);
            return _vertices.Count - 1;
        }

        public int AppendTriangle(int a, int b, int c, int groupId)
        {
            foreach (var vertexId in new[] { a, b, c })
            {
                if (vertexId < 0 || vertexId >= _vertices.Count)
                {
                    throw new ArgumentOutOfRangeException(nameof(vertexId), vertexId, "The mesh has no vertex with this id.");
                }
            }

            _triangles.Add(new Index3i(a, b, c));
            return _triangles.Count - 1;
        }

        public Vector3d GetVertex(int vertexId)
        {
            return _vertices[vertexId];
        }

        public Index3i GetTriangle(int triangleId)
        {
            return _triangles[triangleId];
        }

        public IEnumerable<int> VertexIndices()
        {
            return Enumerable.Range(0, _vertices.Count);
        }

        public IEnumerable<int> TriangleIndices()
        {
            return Enumerable.Range(0, _triangles.Count);
        }
    }
}
