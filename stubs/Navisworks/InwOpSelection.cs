// Stand-in for the Navisworks host API (not the real product), COM interop: a selection as COM paths.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Navisworks.Api.Interop.ComApi
{
    public class InwOpSelection
    {
        private readonly List<InwOaPath3> _paths;

        internal InwOpSelection(IEnumerable<ModelItem> items)
        {
            _paths = items.Select(item => new InwOaPath3(item)).ToList();
        }

        // Each item has one occurrence in the stand-in (its place in the tree), so one path.
        public IEnumerable Paths()
        {
            return _paths;
        }
    }
}
