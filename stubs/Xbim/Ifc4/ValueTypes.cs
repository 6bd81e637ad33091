// Small replacement for the xBIM toolkit (not the real library): the IFC defined types used as
// values (text, measures, counts), each wrapping one plain value.
using System;
using System.Globalization;
using Xbim.Ifc4.MeasureResource;

namespace Xbim.Ifc4.UtilityResource
{
    /// <summary>
    /// Each defined type here is a readonly struct with a typed Value property and implicit
    /// conversions. The xBIM toolkit's defined types also implement IExpressValueType, which these
    /// do not.
    /// </summary>
    public readonly struct IfcGloballyUniqueId
    {
        public IfcGloballyUniqueId(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public static implicit operator IfcGloballyUniqueId(string value) => new IfcGloballyUniqueId(value);

        public override string ToString() => Value ?? string.Empty;
    }
}

namespace Xbim.Ifc4.DateTimeResource
{
    public readonly struct IfcDateTime : IfcValue
    {
        public IfcDateTime(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public static implicit operator IfcDateTime(string value) => new IfcDateTime(value);

        public override string ToString() => Value ?? string.Empty;
    }
}

namespace Xbim.Ifc4.MeasureResource
{
    // The IFC select of the simple values a property or a measure holds.
    public interface IfcValue
    {
    }

    public readonly struct IfcLabel : IfcValue
    {
        public IfcLabel(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public static implicit operator IfcLabel(string value) => new IfcLabel(value);

        public override string ToString() => Value ?? string.Empty;
    }

    public readonly struct IfcText : IfcValue
    {
        public IfcText(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public static implicit operator IfcText(string value) => new IfcText(value);

        public override string ToString() => Value ?? string.Empty;
    }

    public readonly struct IfcIdentifier : IfcValue
    {
        public IfcIdentifier(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public static implicit operator IfcIdentifier(string value) => new IfcIdentifier(value);

        public override string ToString() => Value ?? string.Empty;
    }

    public readonly struct IfcReal : IfcValue, IFormattable
    {
        public IfcReal(double value)
        {
            Value = value;
        }

        public double Value { get; }

        public static implicit operator IfcReal(double value) => new IfcReal(value);

        public static implicit operator double(IfcReal value) => value.Value;

        public override string ToString() => Value.ToString("R", CultureInfo.InvariantCulture);

        public string ToString(string format, IFormatProvider formatProvider) => Value.ToString(format, formatProvider);
    }

    public readonly struct IfcLengthMeasure : IfcValue, IFormattable
    {
        public IfcLengthMeasure(double value)
        {
            Value = value;
        }

        public double Value { get; }

        public static implicit operator IfcLengthMeasure(double value) => new IfcLengthMeasure(value);

        public static implicit operator double(IfcLengthMeasure value) => value.Value;

        public override string ToString() => Value.ToString("R", CultureInfo.InvariantCulture);

        public string ToString(string format, IFormatProvider formatProvider) => Value.ToString(format, formatProvider);
    }

    public readonly struct IfcAreaMeasure : IfcValue, IFormattable
    {
        public IfcAreaMeasure(double value)
        {
            Value = value;
        }

        public double Value { get; }

        public static implicit operator IfcAreaMeasure(double value) => new IfcAreaMeasure(value);

        public static implicit operator double(IfcAreaMeasure value) => value.Value;

        public override string ToString() => Value.ToString("R", CultureInfo.InvariantCulture);

        public string ToString(string format, IFormatProvider formatProvider) => Value.ToString(format, formatProvider);
    }

    public readonly struct IfcVolumeMeasure : IfcValue, IFormattable
    {
        public IfcVolumeMeasure(double value)
        {
            Value = value;
        }

        public double Value { get; }

        public static implicit operator IfcVolumeMeasure(double value) => new IfcVolumeMeasure(value);

        public static implicit operator double(IfcVolumeMeasure value) => value.Value;

        public override string ToString() => Value.ToString("R", CultureInfo.InvariantCulture);

        public string ToString(string format, IFormatProvider formatProvider) => Value.ToString(format, formatProvider);
    }

    public readonly struct IfcNormalisedRatioMeasure : IfcValue, IFormattable
    {
        public IfcNormalisedRatioMeasure(double value)
        {
            Value = value;
        }

        public double Value { get; }

        public static implicit operator IfcNormalisedRatioMeasure(double value) => new IfcNormalisedRatioMeasure(value);

        public static implicit operator double(IfcNormalisedRatioMeasure value) => value.Value;

        public override string ToString() => Value.ToString("R", CultureInfo.InvariantCulture);

        public string ToString(string format, IFormatProvider formatProvider) => Value.ToString(format, formatProvider);
    }

    public readonly struct IfcParameterValue : IfcValue, IFormattable
    {
        public IfcParameterValue(double value)
        {
            Value = value;
        }

        public double Value { get; }

        public static implicit operator IfcParameterValue(double value) => new IfcParameterValue(value);

        public static implicit operator double(IfcParameterValue value) => value.Value;

        public override string ToString() => Value.ToString("R", CultureInfo.InvariantCulture);

        public string ToString(string format, IFormatProvider formatProvider) => Value.ToString(format, formatProvider);
    }

    public readonly struct IfcInteger : IfcValue, IFormattable
    {
        public IfcInteger(long value)
        {
            Value = value;
        }

        public long Value { get; }

        public static implicit operator IfcInteger(long value) => new IfcInteger(value);

        public static implicit operator double(IfcInteger value) => value.Value;

        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);

        public string ToString(string format, IFormatProvider formatProvider) => Value.ToString(format, formatProvider);
    }

    public readonly struct IfcPositiveInteger : IfcValue, IFormattable
    {
        public IfcPositiveInteger(long value)
        {
            Value = value;
        }

        public long Value { get; }

        public static implicit operator IfcPositiveInteger(long value) => new IfcPositiveInteger(value);

        public static implicit operator double(IfcPositiveInteger value) => value.Value;

        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);

        public string ToString(string format, IFormatProvider formatProvider) => Value.ToString(format, formatProvider);
    }

    public readonly struct IfcDimensionCount : IFormattable
    {
        public IfcDimensionCount(long value)
        {
            Value = value;
        }

        public long Value { get; }

        public static implicit operator IfcDimensionCount(long value) => new IfcDimensionCount(value);

        public static implicit operator double(IfcDimensionCount value) => value.Value;

        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);

        public string ToString(string format, IFormatProvider formatProvider) => Value.ToString(format, formatProvider);
    }

    public readonly struct IfcBoolean : IfcValue
    {
        public IfcBoolean(bool value)
        {
            Value = value;
        }

        public bool Value { get; }

        public static implicit operator IfcBoolean(bool value) => new IfcBoolean(value);

        public override string ToString() => Value.ToString();
    }
}
