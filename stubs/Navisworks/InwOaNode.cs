// Stand-in for the Navisworks host API (not the real product), COM interop: one level of a COM path.
namespace Autodesk.Navisworks.Api.Interop.ComApi
{
    public class InwOaNode
    {
        public string ObjectName { get; set; }
    }
}
