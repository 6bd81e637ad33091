// Stand-in for the Navisworks host API (not the real product), COM interop: one triangle corner
// handed to the primitives callback.
namespace Autodesk.Navisworks.Api.Interop.ComApi
{
    public class InwSimpleVertex
    {
        // A 1-based float Array of 3: x, y, z.
        public object coord { get; set; }

        // A 1-based float Array of 4: r, g, b, a in 0..1, or null when colour was not asked for.
        public object color { get; set; }
    }
}
