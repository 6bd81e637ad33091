// Small replacement for the xBIM toolkit (not the real library): the schema as the entity and
// value classes declare it, found by reflection and shared by the writer and the reader.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Xbim.Common;

namespace Xbim.Ifc
{
    /// <summary>
    /// Maps upper-cased class names, matched case-insensitively, to the public non-abstract
    /// PersistEntity types and to the public non-enum structs of the Xbim.Ifc4 namespaces in the
    /// same assembly. For each entity type it also lists the STEP attributes, caching the list per
    /// type: base class attributes come first, and each class's own are sorted by IfcAttribute
    /// order. Optional attributes are flagged, and so are those named by the type's IfcDerived
    /// attributes.
    /// </summary>
    internal static class StepSchema
    {
        private static readonly ConcurrentDictionary<Type, IReadOnlyList<StepAttribute>> AttributesByType = new ConcurrentDictionary<Type, IReadOnlyList<StepAttribute>>();

        private static readonly Dictionary<string, Type> EntityTypesByName = typeof(PersistEntity).Assembly.GetTypes()
            .Where(type => type.IsPublic && !type.IsAbstract && typeof(PersistEntity).IsAssignableFrom(type))
            .ToDictionary(GetStepName, StringComparer.OrdinalIgnoreCase);

        private static readonly Dictionary<string, Type> ValueTypesByName = typeof(PersistEntity).Assembly.GetTypes()
            .Where(IsValueType)
            .ToDictionary(GetStepName, StringComparer.OrdinalIgnoreCase);

        public static string GetStepName(Type type)
        {
            return type.Name.ToUpperInvariant();
        }

        public static Type FindEntityType(string stepName)
        {
            return EntityTypesByName.TryGetValue(stepName, out var type) ? type : null;
        }

        public static Type FindValueType(string stepName)
        {
            return ValueTypesByName.TryGetValue(stepName, out var type) ? type : null;
        }

        // The IFC defined types: structs wrapping one plain value in a Value property.
        public static bool IsValueType(Type type)
        {
            return type.IsPublic && type.IsValueType && !type.IsEnum && type.Namespace != null && type.Namespace.StartsWith("Xbim.Ifc4.", StringComparison.Ordinal);
        }

        public static Type GetUnderlyingType(Type valueType)
        {
            return valueType.GetProperty("Value").PropertyType;
        }

        // Inherited attributes come first: each class's own attributes follow those of its base,
        // in the order its IfcAttribute declarations give.
        public static IReadOnlyList<StepAttribute> GetAttributes(Type entityType)
        {
            return AttributesByType.GetOrAdd(entityType, type =>
            {
                var hierarchy = new List<Type>();
                for (var current = type; current != typeof(PersistEntity); current = current.BaseType)
                {
                    hierarchy.Insert(0, current);
                }

                var derivedNames = new HashSet<string>(type.GetCustomAttributes<IfcDerivedAttribute>(true).Select(derived => derived.PropertyName));
                return hierarchy
                    .SelectMany(declaringType => declaringType.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                        .Select(property => new { Property = property, Declaration = property.GetCustomAttribute<IfcAttributeAttribute>() })
                        .Where(candidate => candidate.Declaration != null)
                        .OrderBy(candidate => candidate.Declaration.Order))
                    .Select(candidate => new StepAttribute(candidate.Property, candidate.Declaration.Optional, derivedNames.Contains(candidate.Property.Name)))
                    .ToList();
            });
        }
    }

    internal sealed class StepAttribute
    {
        public StepAttribute(PropertyInfo property, bool optional, bool derived)
        {
            Property = property;
            Optional = optional;
            Derived = derived;
        }

        public PropertyInfo Property { get; }

        public bool Optional { get; }

        public bool Derived { get; }
    }
}
