// Small replacement for the xBIM toolkit (not the real library): an entity read from a file
// whose type this replacement does not model, kept as its text and written back unchanged.
using Xbim.Common;

namespace Xbim.Ifc
{
    internal sealed class RawEntity : PersistEntity
    {
        public RawEntity(string text)
        {
            Text = text;
        }

        // Everything after "#label=" up to the closing ";", e.g. "IFCOWNERHISTORY(#5,#6,$,.ADDED.,$,$,$,0)".
        public string Text { get; }
    }
}
