// Stand-in for the Navisworks host API (not the real product): an RGB colour, components 0..1.
namespace Autodesk.Navisworks.Api
{
    public class Color
    {
        public Color(double r, double g, double b)
        {
            R = r;
            G = g;
            B = b;
        }

        public double R { get; }

        public double G { get; }

        public double B { get; }
    }
}
