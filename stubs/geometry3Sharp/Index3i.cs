// Small replacement for the geometry3Sharp members the add-in calls (not the real library): three
// vertex ids of a triangle.
namespace g4
{
    public struct Index3i
    {
        public int a;
        public int b;
        public int c;

        public Index3i(int a, int b, int c)
        {
            this.a = a;
            this.b = b;
            this.c = c;
        }
    }
}
