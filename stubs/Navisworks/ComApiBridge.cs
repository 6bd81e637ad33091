// Stand-in for the Navisworks host API (not the real product): the bridge between the .NET API and
// the COM interop types.
using Autodesk.Navisworks.Api.Interop.ComApi;

namespace Autodesk.Navisworks.Api.ComApi
{
    public static class ComApiBridge
    {
        public static InwOpSelection ToInwOpSelection(ModelItemCollection items)
        {
            return new InwOpSelection(items);
        }

        public static ModelItem ToModelItem(InwOaPath3 path)
        {
            return path.Item;
        }
    }
}
