// Stand-in for the Navisworks host API (not the real product): an affine transform; a point p maps
// to Linear * p + Translation.
namespace Autodesk.Navisworks.Api
{
    public class Transform3D
    {
        public Transform3D(Matrix3 linear, Vector3D translation)
        {
            Linear = linear;
            Translation = translation;
        }

        public Matrix3 Linear { get; }

        public Vector3D Translation { get; }

        public static Transform3D Identity { get; } = new Transform3D(Matrix3.Identity, new Vector3D(0, 0, 0));

        public static Transform3D CreateTranslation(Vector3D translation)
        {
            return new Transform3D(Matrix3.Identity, translation);
        }

        internal Point3D Apply(Point3D point)
        {
            return new Point3D(
                Linear.Get(0, 0) * point.X + Linear.Get(0, 1) * point.Y + Linear.Get(0, 2) * point.Z + Translation.X,
                Linear.Get(1, 0) * point.X + Linear.Get(1, 1) * point.Y + Linear.Get(1, 2) * point.Z + Translation.Y,
                Linear.Get(2, 0) * point.X + Linear.Get(2, 1) * point.Y + Linear.Get(2, 2) * point.Z + Translation.Z);
        }
    }
}
