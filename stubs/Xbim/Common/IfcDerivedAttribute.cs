// Small replacement for the xBIM toolkit (not the real library): marks an inherited attribute
// that an entity class re-declares as DERIVED, so it is written `*`.
using System;

namespace Xbim.Common
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    internal sealed class IfcDerivedAttribute : Attribute
    {
        public IfcDerivedAttribute(string propertyName)
        {
            PropertyName = propertyName;
        }

        public string PropertyName { get; }
    }
}
