// Small replacement for the xBIM toolkit (not the real library): writes a model as ISO 10303-21
// (STEP, IFC4) text, one line per entity in label order, attributes in schema order.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Xbim.Common;
using Xbim.IO;

namespace Xbim.Ifc
{
    /// <summary>
    /// Unlike the xBIM toolkit, which saves the header object held on the model, this writer builds
    /// the header from fixed text: the ReferenceView description, the IFC4 schema and this stub's
    /// own preprocessor name. Only the file name, the time stamp and the credentials come from the
    /// caller.
    /// </summary>
    internal static class StepWriter
    {
        private const string PreprocessorName = "Small xBIM replacement (DWGExporter stubs)";

        public static string Write(IEnumerable<IPersistEntity> entities, string fileName, XbimEditorCredentials credentials, DateTime timeStamp)
        {
            credentials = credentials ?? new XbimEditorCredentials();
            var builder = new StringBuilder();
            builder.AppendLine("ISO-10303-21;");
            builder.AppendLine("HEADER;");
            builder.AppendLine("FILE_DESCRIPTION(('ViewDefinition [ReferenceView]'),'2;1');");
            builder.Append("FILE_NAME(")
                .Append(Quote(fileName)).Append(',')
                .Append(Quote(timeStamp.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture))).Append(",(")
                .Append(Quote(JoinNames(credentials.EditorsGivenName, credentials.EditorsFamilyName))).Append("),(")
                .Append(Quote(credentials.EditorsOrganisationName ?? string.Empty)).Append("),")
                .Append(Quote(PreprocessorName)).Append(',')
                .Append(Quote(JoinNames(credentials.ApplicationFullName, credentials.ApplicationVersion))).Append(",'');")
                .AppendLine();
            builder.AppendLine("FILE_SCHEMA(('IFC4'));");
            builder.AppendLine("ENDSEC;");
            builder.AppendLine("DATA;");
            foreach (var entity in entities.OrderBy(entity => entity.EntityLabel))
            {
                builder.Append('#').Append(entity.EntityLabel.ToString(CultureInfo.InvariantCulture)).Append('=');
                if (entity is RawEntity rawEntity)
                {
                    builder.Append(rawEntity.Text);
                }
                else
                {
                    WriteEntity(builder, (PersistEntity)entity);
                }

                builder.AppendLine(";");
            }

            builder.AppendLine("ENDSEC;");
            builder.AppendLine("END-ISO-10303-21;");
            return builder.ToString();
        }

        private static void WriteEntity(StringBuilder builder, PersistEntity entity)
        {
            var attributes = StepSchema.GetAttributes(entity.GetType());
            builder.Append(StepSchema.GetStepName(entity.GetType())).Append('(');
            for (var index = 0; index < attributes.Count; index++)
            {
                if (index > 0)
                {
                    builder.Append(',');
                }

                var attribute = attributes[index];
                var value = attribute.Property.GetValue(entity);
                // Text kept from the file stands while the property is left unset.
                if (entity.RawAttributes.TryGetValue(index, out var raw) && IsUnset(value))
                {
                    builder.Append(raw);
                }
                else if (attribute.Derived)
                {
                    builder.Append('*');
                }
                else
                {
                    WriteValue(builder, value, attribute.Property.PropertyType, attribute.Optional);
                }
            }

            builder.Append(')');
        }

        // An empty aggregate is written `$` when it is optional and `()` when not. A defined
        // value held by an attribute of another type (a select) is written typed, e.g. IFCLABEL('x').
        private static void WriteValue(StringBuilder builder, object value, Type declaredType, bool optional)
        {
            if (value == null)
            {
                builder.Append('$');
            }
            else if (value is IList list)
            {
                if (list.Count == 0)
                {
                    builder.Append(optional ? "$" : "()");
                    return;
                }

                var itemType = value.GetType().GetGenericArguments()[0];
                builder.Append('(');
                for (var index = 0; index < list.Count; index++)
                {
                    if (index > 0)
                    {
                        builder.Append(',');
                    }

                    WriteValue(builder, list[index], itemType, false);
                }

                builder.Append(')');
            }
            else if (value is IPersistEntity entity)
            {
                builder.Append('#').Append(entity.EntityLabel.ToString(CultureInfo.InvariantCulture));
            }
            else if (value is Enum)
            {
                builder.Append('.').Append(value).Append('.');
            }
            else if (value is bool boolean)
            {
                builder.Append(boolean ? ".T." : ".F.");
            }
            else if (value is string text)
            {
                builder.Append(Quote(text));
            }
            else if (value is long integer)
            {
                builder.Append(integer.ToString(CultureInfo.InvariantCulture));
            }
            else if (value is double real)
            {
                builder.Append(FormatReal(real));
            }
            else
            {
                var valueType = value.GetType();
                var underlying = valueType.GetProperty("Value").GetValue(value);
                if ((Nullable.GetUnderlyingType(declaredType) ?? declaredType) == valueType)
                {
                    WriteValue(builder, underlying, valueType, false);
                    return;
                }

                builder.Append(StepSchema.GetStepName(valueType)).Append('(');
                WriteValue(builder, underlying, valueType, false);
                builder.Append(')');
            }
        }

        private static bool IsUnset(object value)
        {
            if (value == null)
            {
                return true;
            }

            if (value is IList list)
            {
                return list.Count == 0;
            }

            var type = value.GetType();
            return type.IsValueType && value.Equals(Activator.CreateInstance(type));
        }

        // A real always has a decimal point: 1 is written "1.", 1E-05 "1.E-05". "R" can miss
        // the round trip on .NET Framework, so G17 is used when it does.
        private static string FormatReal(double value)
        {
            var text = value.ToString("R", CultureInfo.InvariantCulture);
            if (double.Parse(text, CultureInfo.InvariantCulture) != value)
            {
                text = value.ToString("G17", CultureInfo.InvariantCulture);
            }

            var exponentIndex = text.IndexOf('E');
            var mantissa = exponentIndex < 0 ? text : text.Substring(0, exponentIndex);
            var exponent = exponentIndex < 0 ? string.Empty : text.Substring(exponentIndex);
            return mantissa.IndexOf('.') >= 0 ? text : mantissa + "." + exponent;
        }

        // Quotes and backslashes are doubled; characters outside U+0020–U+007E are written as
        // \X2\hhhh\X0\, one UTF-16 code unit each.
        private static string Quote(string text)
        {
            var builder = new StringBuilder("'");
            foreach (var character in text ?? string.Empty)
            {
                if (character == '\'')
                {
                    builder.Append("''");
                }
                else if (character == '\\')
                {
                    builder.Append("\\\\");
                }
                else if (character >= ' ' && character <= '~')
                {
                    builder.Append(character);
                }
                else
                {
                    builder.Append("\\X2\\").Append(((int)character).ToString("X4", CultureInfo.InvariantCulture)).Append("\\X0\\");
                }
            }

            return builder.Append('\'').ToString();
        }

        private static string JoinNames(string first, string second)
        {
            return ((first ?? string.Empty) + " " + (second ?? string.Empty)).Trim();
        }
    }
}
