// Stand-in for the Navisworks host API (not the real product), COM interop: a position.
namespace Autodesk.Navisworks.Api.Interop.ComApi
{
    public class InwLPos3f
    {
        public double data1 { get; set; }

        public double data2 { get; set; }

        public double data3 { get; set; }
    }
}
