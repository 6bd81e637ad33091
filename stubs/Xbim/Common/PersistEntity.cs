// Small replacement for the xBIM toolkit (not the real library): the base of every entity a
// model holds.
using System.Collections.Generic;

namespace Xbim.Common
{
    public abstract class PersistEntity : IPersistEntity
    {
        internal PersistEntity()
        {
        }

        public int EntityLabel { get; internal set; }

        public IModel Model { get; internal set; }

        /// <summary>
        /// Attribute values read from a file that could not be converted to the property (or
        /// that refer to an entity this replacement does not model), by attribute position. They
        /// are written back unchanged while the property stays unset.
        /// </summary>
        internal Dictionary<int, string> RawAttributes { get; } = new Dictionary<int, string>();
    }
}
