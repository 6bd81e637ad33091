// Small replacement for the geometry3Sharp members the add-in calls (not the real library): a 3D
// vector of doubles.
namespace g4
{
    public struct Vector3d
    {
        public double x;
        public double y;
        public double z;

        public Vector3d(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }
}
