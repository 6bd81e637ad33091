// Stand-in for the Navisworks host API (not the real product): an item's geometry, made of COM
// fragments, with its colour and transforms.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api.Interop.ComApi;

namespace Autodesk.Navisworks.Api
{
    public class ModelGeometry
    {
        public ModelGeometry(Color activeColor, params InwOaFragment3[] fragments)
        {
            ActiveColor = activeColor;
            Fragments = fragments.ToList().AsReadOnly();
            foreach (var fragment in fragments)
            {
                fragment.Geometry = this;
            }
        }

        public Color ActiveColor { get; set; }

        public Transform3D ActiveTransform { get; set; } = Transform3D.Identity;

        public Transform3D OriginalTransform { get; set; } = Transform3D.Identity;

        public Transform3D PermanentTransform { get; set; } = Transform3D.Identity;

        public IReadOnlyList<InwOaFragment3> Fragments { get; }

        public int FragmentCount => Fragments.Count;

        public int PrimitiveCount => Fragments.Sum(fragment => fragment.TriangleIndices.Length / 3);
    }
}
