// Small replacement for the xBIM toolkit (not the real library): reads ISO 10303-21 (STEP,
// IFC4) text into a model: entities created by type name, attributes set by schema order.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Xbim.Common;

namespace Xbim.Ifc
{
    internal static class StepReader
    {
        public static void Read(string text, EntityCollection entities)
        {
            var records = StepParser.Parse(text, out var schema);
            if (!string.Equals(schema, "IFC4", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"The file's schema is '{schema}': this replacement of xBIM reads IFC4 only.");
            }

            // Every entity is created first, so that references to later lines can be resolved
            // when the attributes are set. An entity of a type not modelled here, or whose
            // attribute count does not match its type, is kept as its text.
            var entitiesByLabel = new Dictionary<int, PersistEntity>();
            var modelled = new List<KeyValuePair<PersistEntity, StepRecord>>();
            foreach (var record in records)
            {
                var type = record.TypeName == null ? null : StepSchema.FindEntityType(record.TypeName);
                PersistEntity entity;
                if (type != null && StepSchema.GetAttributes(type).Count == record.Parameters.Count)
                {
                    entity = (PersistEntity)Activator.CreateInstance(type);
                    modelled.Add(new KeyValuePair<PersistEntity, StepRecord>(entity, record));
                }
                else
                {
                    entity = new RawEntity(record.Text);
                }

                entity.EntityLabel = record.Label;
                entitiesByLabel[record.Label] = entity;
                entities.Add(entity);
            }

            foreach (var pair in modelled)
            {
                var attributes = StepSchema.GetAttributes(pair.Key.GetType());
                for (var index = 0; index < attributes.Count; index++)
                {
                    SetAttribute(pair.Key, index, attributes[index], pair.Value.Parameters[index], entitiesByLabel);
                }
            }
        }

        // A value that cannot be converted to the property is kept as its text.
        private static void SetAttribute(PersistEntity entity, int index, StepAttribute attribute, StepValue value, Dictionary<int, PersistEntity> entitiesByLabel)
        {
            if (attribute.Derived && value.Kind == StepValueKind.Derived)
            {
                return;
            }

            if (attribute.Derived || !TryConvert(value, attribute.Property.PropertyType, entitiesByLabel, out var converted))
            {
                entity.RawAttributes[index] = value.Raw;
                return;
            }

            if (attribute.Property.CanWrite)
            {
                attribute.Property.SetValue(entity, converted);
                return;
            }

            var list = (IList)attribute.Property.GetValue(entity);
            list.Clear();
            foreach (var item in (IList)converted)
            {
                list.Add(item);
            }
        }

        private static bool TryConvert(StepValue value, Type target, Dictionary<int, PersistEntity> entitiesByLabel, out object result)
        {
            result = null;
            var nullableOf = Nullable.GetUnderlyingType(target);
            if (nullableOf != null)
            {
                return value.Kind == StepValueKind.Unset || TryConvert(value, nullableOf, entitiesByLabel, out result);
            }

            if (target.IsGenericType && target.GetGenericTypeDefinition() == typeof(List<>))
            {
                return TryConvertList(value, target, entitiesByLabel, out result);
            }

            if (value.Kind == StepValueKind.Unset)
            {
                return !target.IsValueType;
            }

            if (value.Kind == StepValueKind.Typed)
            {
                var valueType = StepSchema.FindValueType(value.Text);
                return valueType != null
                       && target.IsAssignableFrom(valueType)
                       && value.Items.Count == 1
                       && TryConvertDefinedValue(value.Items[0], valueType, out result);
            }

            if (StepSchema.IsValueType(target))
            {
                return TryConvertDefinedValue(value, target, out result);
            }

            if (target.IsEnum)
            {
                return TryConvertEnumeration(value, target, out result);
            }

            if (value.Kind == StepValueKind.Reference)
            {
                // A reference to an entity kept as text, or to no entity, is kept as text too.
                if (int.TryParse(value.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var label)
                    && entitiesByLabel.TryGetValue(label, out var entity)
                    && !(entity is RawEntity)
                    && target.IsInstanceOfType(entity))
                {
                    result = entity;
                    return true;
                }

                return false;
            }

            return TryConvertSimple(value, target, out result);
        }

        // An unset list is an empty one (an optional aggregate).
        private static bool TryConvertList(StepValue value, Type target, Dictionary<int, PersistEntity> entitiesByLabel, out object result)
        {
            var list = (IList)Activator.CreateInstance(target);
            result = list;
            if (value.Kind == StepValueKind.Unset)
            {
                return true;
            }

            if (value.Kind != StepValueKind.List)
            {
                return false;
            }

            var itemType = target.GetGenericArguments()[0];
            foreach (var item in value.Items)
            {
                if (!TryConvert(item, itemType, entitiesByLabel, out var convertedItem))
                {
                    return false;
                }

                list.Add(convertedItem);
            }

            return true;
        }

        private static bool TryConvertDefinedValue(StepValue value, Type valueType, out object result)
        {
            result = null;
            if (!TryConvertSimple(value, StepSchema.GetUnderlyingType(valueType), out var underlying))
            {
                return false;
            }

            result = Activator.CreateInstance(valueType, underlying);
            return true;
        }

        private static bool TryConvertEnumeration(StepValue value, Type target, out object result)
        {
            result = null;
            if (value.Kind != StepValueKind.Enumeration)
            {
                return false;
            }

            foreach (var name in Enum.GetNames(target))
            {
                if (string.Equals(name, value.Text, StringComparison.OrdinalIgnoreCase))
                {
                    result = Enum.Parse(target, name);
                    return true;
                }
            }

            return false;
        }

        private static bool TryConvertSimple(StepValue value, Type target, out object result)
        {
            result = null;
            if (target == typeof(string) && value.Kind == StepValueKind.String)
            {
                result = value.Text;
            }
            else if (target == typeof(double) && (value.Kind == StepValueKind.Real || value.Kind == StepValueKind.Integer)
                     && double.TryParse(value.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var real))
            {
                result = real;
            }
            else if (target == typeof(long) && value.Kind == StepValueKind.Integer
                     && long.TryParse(value.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer))
            {
                result = integer;
            }
            else if (target == typeof(bool) && value.Kind == StepValueKind.Enumeration && (value.Text == "T" || value.Text == "F"))
            {
                result = value.Text == "T";
            }

            return result != null;
        }
    }
}
