// Stand-in for the Navisworks host API (not the real product): the document's current selection and
// its Changed event.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Navisworks.Api.DocumentParts
{
    public class DocumentCurrentSelection
    {
        public ModelItemCollection SelectedItems { get; } = new ModelItemCollection();

        public event EventHandler<EventArgs> Changed;

        // Clearing an empty selection changes nothing and raises nothing.
        public void Clear()
        {
            if (SelectedItems.Count == 0)
            {
                return;
            }

            SelectedItems.Clear();
            Changed?.Invoke(this, EventArgs.Empty);
        }

        // Changed is raised only when the new set of items differs from the old one.
        public void CopyFrom(IEnumerable<ModelItem> items)
        {
            var newItems = items.Distinct().ToList();
            var isChanged = !new HashSet<ModelItem>(SelectedItems).SetEquals(newItems);
            SelectedItems.Clear();
            foreach (var item in newItems)
            {
                SelectedItems.Add(item);
            }

            if (isChanged)
            {
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
