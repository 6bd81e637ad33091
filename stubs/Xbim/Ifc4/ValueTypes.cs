// Small replacement for the xBIM toolkit (not the real library): the IFC defined types used as
// values (text, measures, counts), each wrapping one plain value.
using System;
using System.Globalization;
using Xbim.Ifc4.MeasureResource;

namespace Xbim.Ifc4.UtilityResource
{
    public readonly struct IfcGloballyUniqueId : IEquatable<IfcGloballyUniqueId>
    {
        public IfcGloballyUniqueId(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public static implicit operator IfcGloballyUniqueId(string value) => new IfcGloballyUniqueId(value);

        public static bool operator ==(IfcGloballyUniqueId left, IfcGloballyUniqueId right) => left.Equals(right);

        public static bool operator !=(IfcGloballyUniqueId left, IfcGloballyUniqueId right) => !left.Equals(right);

        public bool Equals(IfcGloballyUniqueId other) => string.Equals(Value, other.Value, StringComparison.Ordinal);

        public override bool Equals(object obj) => obj is IfcGloballyUniqueId other && Equals(other);

        public override int GetHashCode() => Value == null ? 0 : Value.GetHashCode();

        public override string ToString() => Value ?? string.Empty;
    }
}

namespace Xbim.Ifc4.DateTimeResource
{
    public readonly struct IfcDateTime : IfcValue, IEquatable<IfcDateTime>
    {
        public IfcDateTime(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public static implicit operator IfcDateTime(string value) => new IfcDateTime(value);

        public static bool operator ==(IfcDateTime left, IfcDateTime right) => left.Equals(right);

        public static bool operator !=(IfcDateTime left, IfcDateTime right) => !left.Equals(right);

        public bool Equals(IfcDateTime other) => string.Equals(Value, other.Value, StringComparison.Ordinal);

        public override bool Equals(object obj) => obj is IfcDateTime other && Equals(other);

        public override int GetHashCode() => Value == null ? 0 : Value.GetHashCode();

        public override string ToString() => Value ?? string.Empty;
    }
}

namespace Xbim.Ifc4.MeasureResource
{
    // The IFC select of the simple values a property or a measure holds.
    public interface IfcValue
    {
    }

    public readonly struct IfcLabel : IfcValue, IEquatable<IfcLabel>
    {
        public IfcLabel(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public static implicit operator IfcLabel(string value) => new IfcLabel(value);

        public static bool operator ==(IfcLabel left, IfcLabel right) => left.Equals(right);

        public static bool operator !=(IfcLabel left, IfcLabel right) => !left.Equals(right);

        public bool Equals(IfcLabel other) => string.Equals(Value, other.Value, StringComparison.Ordinal);

        public override bool Equals(object obj) => obj is IfcLabel other && Equals(other);

        public override int GetHashCode() => Value == null ? 0 : Value.GetHashCode();

        public override string ToString() => Value ?? string.Empty;
    }

    public readonly struct IfcText : IfcValue, IEquatable<IfcText>
    {
        public IfcText(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public static implicit operator IfcText(string value) => new IfcText(value);

        public static bool operator ==(IfcText left, IfcText right) => left.Equals(right);

        public static bool operator !=(IfcText left, IfcText right) => !left.Equals(right);

        public bool Equals(IfcText other) => string.Equals(Value, other.Value, StringComparison.Ordinal);

        public override bool Equals(object obj) => obj is IfcText other && Equals(other);

        public override int GetHashCode() => Value == null ? 0 : Value.GetHashCode();

        public override string ToString() => Value ?? string.Empty;
    }

    public readonly struct IfcIdentifier : IfcValue, IEquatable<IfcIdentifier>
    {
        public IfcIdentifier(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public static implicit operator IfcIdentifier(string value) => new IfcIdentifier(value);

        public static bool operator ==(IfcIdentifier left, IfcIdentifier right) => left.Equals(right);

        public static bool operator !=(IfcIdentifier left, IfcIdentifier right) => !left.Equals(right);

        public bool Equals(IfcIdentifier other) => string.Equals(Value, other.Value, StringComparison.Ordinal);

        public override bool Equals(object obj) => obj is IfcIdentifier other && Equals(other);

        public override int GetHashCode() => Value == null ? 0 : Value.GetHashCode();

        public override string ToString() => Value ?? string.Empty;
    }

    public readonly struct IfcReal : IfcValue, IEquatable<IfcReal>, IFormattable
    {
        public IfcReal(double value)
        {
            Value = value;
        }

        public double Value { get; }

        public static implicit operator IfcReal(double value) => new IfcReal(value);

        public static implicit operator double(IfcReal value) => value.Value;

        public static bool operator ==(IfcReal left, IfcReal right) => left.Equals(right);

        public static bool operator !=(IfcReal left, IfcReal right) => !left.Equals(right);

        public bool Equals(IfcReal other) => Value.Equals(other.Value);

        public override bool Equals(object obj) => obj is IfcReal other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => Value.ToString("R", CultureInfo.InvariantCulture);

        public string ToString(string format, IFormatProvider formatProvider) => Value.ToString(format, formatProvider);
    }

    public readonly struct IfcLengthMeasure : IfcValue, IEquatable<IfcLengthMeasure>, IFormattable
    {
        public IfcLengthMeasure(double value)
        {
            Value = value;
        }

        public double Value { get; }

        public static implicit operator IfcLengthMeasure(double value) => new IfcLengthMeasure(value);

        public static implicit operator double(IfcLengthMeasure value) => value.Value;

        public static bool operator ==(IfcLengthMeasure left, IfcLengthMeasure right) => left.Equals(right);

        public static bool operator !=(IfcLengthMeasure left, IfcLengthMeasure right) => !left.Equals(right);

        public bool Equals(IfcLengthMeasure other) => Value.Equals(other.Value);

        public override bool Equals(object obj) => obj is IfcLengthMeasure other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => Value.ToString("R", CultureInfo.InvariantCulture);

        public string ToString(string format, IFormatProvider formatProvider) => Value.ToString(format, formatProvider);
    }

    public readonly struct IfcPositiveLengthMeasure : IfcValue, IEquatable<IfcPositiveLengthMeasure>, IFormattable
    {
        public IfcPositiveLengthMeasure(double value)
        {
            Value = value;
        }

        public double Value { get; }

        public static implicit operator IfcPositiveLengthMeasure(double value) => new IfcPositiveLengthMeasure(value);

        public static implicit operator double(IfcPositiveLengthMeasure value) => value.Value;

        public static bool operator ==(IfcPositiveLengthMeasure left, IfcPositiveLengthMeasure right) => left.Equals(right);

        public static bool operator !=(IfcPositiveLengthMeasure left, IfcPositiveLengthMeasure right) => !left.Equals(right);

        public bool Equals(IfcPositiveLengthMeasure other) => Value.Equals(other.Value);

        public override bool Equals(object obj) => obj is IfcPositiveLengthMeasure other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => Value.ToString("R", CultureInfo.InvariantCulture);

        public string ToString(string format, IFormatProvider formatProvider) => Value.ToString(format, formatProvider);
    }

    public readonly struct IfcAreaMeasure : IfcValue, IEquatable<IfcAreaMeasure>, IFormattable
    {
        public IfcAreaMeasure(double value)
        {
            Value = value;
        }

        public double Value { get; }

        public static implicit operator IfcAreaMeasure(double value) => new IfcAreaMeasure(value);

        public static implicit operator double(IfcAreaMeasure value) => value.Value;

        public static bool operator ==(IfcAreaMeasure left, IfcAreaMeasure right) => left.Equals(right);

        public static bool operator !=(IfcAreaMeasure left, IfcAreaMeasure right) => !left.Equals(right);

        public bool Equals(IfcAreaMeasure other) => Value.Equals(other.Value);

        public override bool Equals(object obj) => obj is IfcAreaMeasure other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => Value.ToString("R", CultureInfo.InvariantCulture);

        public string ToString(string format, IFormatProvider formatProvider) => Value.ToString(format, formatProvider);
    }

    public readonly struct IfcVolumeMeasure : IfcValue, IEquatable<IfcVolumeMeasure>, IFormattable
    {
        public IfcVolumeMeasure(double value)
        {
            Value = value;
        }

        public double Value { get; }

        public static implicit operator IfcVolumeMeasure(double value) => new IfcVolumeMeasure(value);

        public static implicit operator double(IfcVolumeMeasure value) => value.Value;

        public static bool operator ==(IfcVolumeMeasure left, IfcVolumeMeasure right) => left.Equals(right);

        public static bool operator !=(IfcVolumeMeasure left, IfcVolumeMeasure right) => !left.Equals(right);

        public bool Equals(IfcVolumeMeasure other) => Value.Equals(other.Value);

        public override bool Equals(object obj) => obj is IfcVolumeMeasure other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => Value.ToString("R", CultureInfo.InvariantCulture);

        public string ToString(string format, IFormatProvider formatProvider) => Value.ToString(format, formatProvider);
    }

    public readonly struct IfcNormalisedRatioMeasure : IfcValue, IEquatable<IfcNormalisedRatioMeasure>, IFormattable
    {
        public IfcNormalisedRatioMeasure(double value)
        {
            Value = value;
        }

        public double Value { get; }

        public static implicit operator IfcNormalisedRatioMeasure(double value) => new IfcNormalisedRatioMeasure(value);

        public static implicit operator double(IfcNormalisedRatioMeasure value) => value.Value;

        public static bool operator ==(IfcNormalisedRatioMeasure left, IfcNormalisedRatioMeasure right) => left.Equals(right);

        public static bool operator !=(IfcNormalisedRatioMeasure left, IfcNormalisedRatioMeasure right) => !left.Equals(right);

        public bool Equals(IfcNormalisedRatioMeasure other) => Value.Equals(other.Value);

        public override bool Equals(object obj) => obj is IfcNormalisedRatioMeasure other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => Value.ToString("R", CultureInfo.InvariantCulture);

        public string ToString(string format, IFormatProvider formatProvider) => Value.ToString(format, formatProvider);
    }

    public readonly struct IfcParameterValue : IfcValue, IEquatable<IfcParameterValue>, IFormattable
    {
        public IfcParameterValue(double value)
        {
            Value = value;
        }

        public double Value { get; }

        public static implicit operator IfcParameterValue(double value) => new IfcParameterValue(value);

        public static implicit operator double(IfcParameterValue value) => value.Value;

        public static bool operator ==(IfcParameterValue left, IfcParameterValue right) => left.Equals(right);

        public static bool operator !=(IfcParameterValue left, IfcParameterValue right) => !left.Equals(right);

        public bool Equals(IfcParameterValue other) => Value.Equals(other.Value);

        public override bool Equals(object obj) => obj is IfcParameterValue other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => Value.ToString("R", CultureInfo.InvariantCulture);

        public string ToString(string format, IFormatProvider formatProvider) => Value.ToString(format, formatProvider);
    }

    public readonly struct IfcInteger : IfcValue, IEquatable<IfcInteger>, IFormattable
    {
        public IfcInteger(long value)
        {
            Value = value;
        }

        public long Value { get; }

        public static implicit operator IfcInteger(long value) => new IfcInteger(value);

        public static implicit operator double(IfcInteger value) => value.Value;

        public static bool operator ==(IfcInteger left, IfcInteger right) => left.Equals(right);

        public static bool operator !=(IfcInteger left, IfcInteger right) => !left.Equals(right);

        public bool Equals(IfcInteger other) => Value.Equals(other.Value);

        public override bool Equals(object obj) => obj is IfcInteger other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);

        public string ToString(string format, IFormatProvider formatProvider) => Value.ToString(format, formatProvider);
    }

    public readonly struct IfcPositiveInteger : IfcValue, IEquatable<IfcPositiveInteger>, IFormattable
    {
        public IfcPositiveInteger(long value)
        {
            Value = value;
        }

        public long Value { get; }

        public static implicit operator IfcPositiveInteger(long value) => new IfcPositiveInteger(value);

        public static implicit operator double(IfcPositiveInteger value) => value.Value;

        public static bool operator ==(IfcPositiveInteger left, IfcPositiveInteger right) => left.Equals(right);

        public static bool operator !=(IfcPositiveInteger left, IfcPositiveInteger right) => !left.Equals(right);

        public bool Equals(IfcPositiveInteger other) => Value.Equals(other.Value);

        public override bool Equals(object obj) => obj is IfcPositiveInteger other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);

        public string ToString(string format, IFormatProvider formatProvider) => Value.ToString(format, formatProvider);
    }

    public readonly struct IfcDimensionCount : IEquatable<IfcDimensionCount>, IFormattable
    {
        public IfcDimensionCount(long value)
        {
            Value = value;
        }

        public long Value { get; }

        public static implicit operator IfcDimensionCount(long value) => new IfcDimensionCount(value);

        public static implicit operator double(IfcDimensionCount value) => value.Value;

        public static bool operator ==(IfcDimensionCount left, IfcDimensionCount right) => left.Equals(right);

        public static bool operator !=(IfcDimensionCount left, IfcDimensionCount right) => !left.Equals(right);

        public bool Equals(IfcDimensionCount other) => Value.Equals(other.Value);

        public override bool Equals(object obj) => obj is IfcDimensionCount other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);

        public string ToString(string format, IFormatProvider formatProvider) => Value.ToString(format, formatProvider);
    }

    public readonly struct IfcBoolean : IfcValue, IEquatable<IfcBoolean>
    {
        public IfcBoolean(bool value)
        {
            Value = value;
        }

        public bool Value { get; }

        public static implicit operator IfcBoolean(bool value) => new IfcBoolean(value);

        public static bool operator ==(IfcBoolean left, IfcBoolean right) => left.Equals(right);

        public static bool operator !=(IfcBoolean left, IfcBoolean right) => !left.Equals(right);

        public bool Equals(IfcBoolean other) => Value == other.Value;

        public override bool Equals(object obj) => obj is IfcBoolean other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => Value.ToString();
    }
}
