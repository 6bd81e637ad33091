// Small replacement for the xBIM toolkit (not the real library): how a model is opened, kept
// and saved.
namespace Xbim.IO
{
    public enum XbimDBAccess
    {
        Read,
        ReadWrite
    }

    public enum XbimStoreType
    {
        InMemoryModel
    }

    public enum StorageType
    {
        Ifc
    }
}
