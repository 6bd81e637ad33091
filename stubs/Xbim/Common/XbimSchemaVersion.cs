// Small replacement for the xBIM toolkit (not the real library): the schema versions it
// knows, IFC4 only.
namespace Xbim.Common.Step21
{
    public enum XbimSchemaVersion
    {
        Ifc4
    }
}
