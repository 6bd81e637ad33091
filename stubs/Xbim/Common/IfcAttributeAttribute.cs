// Small replacement for the xBIM toolkit (not the real library): marks an entity property as
// an IFC attribute, giving its place in the schema order of the class that declares it.
using System;

namespace Xbim.Common
{
    [AttributeUsage(AttributeTargets.Property)]
    internal sealed class IfcAttributeAttribute : Attribute
    {
        public IfcAttributeAttribute(int order)
        {
            Order = order;
        }

        public int Order { get; }

        /// <summary>
        /// Matters only for aggregates: an empty optional one is written `$`, an empty mandatory one `()`.
        /// </summary>
        public bool Optional { get; set; }
    }
}
