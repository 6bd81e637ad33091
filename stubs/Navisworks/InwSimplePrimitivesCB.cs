// Stand-in for the Navisworks host API (not the real product), COM interop: the callback that
// receives a fragment's triangles.
namespace Autodesk.Navisworks.Api.Interop.ComApi
{
    public interface InwSimplePrimitivesCB
    {
        void Triangle(InwSimpleVertex v1, InwSimpleVertex v2, InwSimpleVertex v3);
    }
}
