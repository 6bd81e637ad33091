// Stand-in for the Navisworks host API (not the real product), COM interop: a 4x4 transform.
namespace Autodesk.Navisworks.Api.Interop.ComApi
{
    public class InwLTransform3f
    {
        // A 1-based double Array of 16, column-major: element (row, column) at
        // 1 + column * 4 + row, the translation at 13, 14, 15.
        public object Matrix { get; set; }
    }
}
