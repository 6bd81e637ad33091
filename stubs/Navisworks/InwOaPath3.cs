// Stand-in for the Navisworks host API (not the real product), COM interop: the path of one item
// occurrence from the tree's root.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Navisworks.Api.Interop.ComApi
{
    public class InwOaPath3
    {
        internal InwOaPath3(ModelItem item)
        {
            Item = item;
        }

        internal ModelItem Item { get; }

        // One node per tree level, from the root item down to the item.
        public IEnumerable Nodes()
        {
            var items = new List<ModelItem>();
            for (var current = Item; current != null; current = current.Parent)
            {
                items.Add(current);
            }

            items.Reverse();
            return items.Select(item => new InwOaNode { ObjectName = item.DisplayName }).ToList();
        }

        public IEnumerable Fragments()
        {
            if (Item.Geometry == null)
            {
                return Array.Empty<InwOaFragment3>();
            }

            return Item.Geometry.Fragments;
        }
    }
}
