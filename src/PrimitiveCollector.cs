using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Navisworks.Api.Interop.ComApi;

namespace DWGExporter
{
    internal sealed class PrimitiveCollector : InwSimplePrimitivesCB
    {
        public List<float[]> Vertices { get; } = new List<float[]>();

        // Flat triples into Vertices. Every triangle corner adds its own vertex, so no vertex is shared.
        public List<int> Indices { get; } = new List<int>();

        public bool HasColor { get; private set; }

        // The colour of the first vertex that carries one stands for the whole fragment.
        public float[] FragmentColor { get; private set; } = Array.Empty<float>();

        public void Triangle(InwSimpleVertex v1, InwSimpleVertex v2, InwSimpleVertex v3)
        {
            AddVertex(v1);
            AddVertex(v2);
            AddVertex(v3);
        }

        private void AddVertex(InwSimpleVertex vertex)
        {
            Indices.Add(Vertices.Count);
            Vertices.Add(ReadFloats((Array)vertex.coord, 3));

            if (!HasColor && vertex.color is Array color)
            {
                FragmentColor = ReadFloats(color, 4);
                HasColor = true;
            }
        }

        private static float[] ReadFloats(Array values, int count)
        {
            // COM arrays are 1-based, so they are read from their lower bound.
            var lowerBound = values.GetLowerBound(0);
            var result = new float[count];
            for (var i = 0; i < count; i++)
            {
                result[i] = Convert.ToSingle(values.GetValue(lowerBound + i), CultureInfo.InvariantCulture);
            }

            return result;
        }
    }
}
