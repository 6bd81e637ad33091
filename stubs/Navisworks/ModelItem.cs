// Stand-in for the Navisworks host API (not the real product): a node of the model tree with its
// properties and geometry.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;

namespace Autodesk.Navisworks.Api
{
    public class ModelItem
    {
        private static int _lastInstanceHashCode;
        private readonly List<ModelItem> _children = new List<ModelItem>();

        public ModelItem(string displayName)
        {
            DisplayName = displayName;
            InstanceHashCode = Interlocked.Increment(ref _lastInstanceHashCode);
        }

        public string DisplayName { get; }

        public ModelItem Parent { get; private set; }

        public IEnumerable<ModelItem> Children => _children;

        public IEnumerable<ModelItem> DescendantsAndSelf
        {
            get
            {
                yield return this;
                foreach (var child in _children)
                {
                    foreach (var descendant in child.DescendantsAndSelf)
                    {
                        yield return descendant;
                    }
                }
            }
        }

        public Collection<PropertyCategory> PropertyCategories { get; } = new Collection<PropertyCategory>();

        public Guid InstanceGuid { get; set; }

        public int InstanceHashCode { get; }

        public Transform3D Transform { get; set; } = Transform3D.Identity;

        public Model Model
        {
            get
            {
                var root = this;
                while (root.Parent != null)
                {
                    root = root.Parent;
                }

                return root.OwningModel;
            }
        }

        public ModelGeometry Geometry { get; set; }

        public bool HasGeometry => Geometry != null;

        // Set on the root item by the Model constructor.
        internal Model OwningModel { get; set; }

        public ModelItem AddChild(ModelItem child)
        {
            child.Parent = this;
            _children.Add(child);
            return child;
        }

        public ModelGeometry FindFirstGeometry()
        {
            return DescendantsAndSelf.Select(item => item.Geometry).FirstOrDefault(geometry => geometry != null);
        }

        // Nothing is hidden in the stand-in, so both overloads give the same box.
        public BoundingBox3D BoundingBox(bool ignoreHidden)
        {
            return BoundingBox();
        }

        public BoundingBox3D BoundingBox()
        {
            var worldVertices = DescendantsAndSelf
                .Where(item => item.Geometry != null)
                .SelectMany(item => item.Geometry.Fragments)
                .SelectMany(fragment => fragment.WorldVertices());
            return BoundingBox3D.Enclosing(worldVertices);
        }
    }
}
