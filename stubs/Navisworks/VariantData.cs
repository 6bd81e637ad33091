// Stand-in for the Navisworks host API (not the real product): a typed property value.
using System;
using System.Globalization;

namespace Autodesk.Navisworks.Api
{
    public class VariantData
    {
        private readonly object _value;

        private VariantData(VariantDataType dataType, object value)
        {
            DataType = dataType;
            _value = value;
        }

        public VariantDataType DataType { get; }

        public static VariantData FromBoolean(bool value)
        {
            return new VariantData(VariantDataType.Boolean, value);
        }

        public static VariantData FromInt32(int value)
        {
            return new VariantData(VariantDataType.Int32, value);
        }

        public static VariantData FromDouble(double value)
        {
            return new VariantData(VariantDataType.Double, value);
        }

        public static VariantData FromDoubleLength(double value)
        {
            return new VariantData(VariantDataType.DoubleLength, value);
        }

        public static VariantData FromDoubleArea(double value)
        {
            return new VariantData(VariantDataType.DoubleArea, value);
        }

        public static VariantData FromDoubleVolume(double value)
        {
            return new VariantData(VariantDataType.DoubleVolume, value);
        }

        public static VariantData FromDateTime(DateTime value)
        {
            return new VariantData(VariantDataType.DateTime, value);
        }

        public static VariantData FromDisplayString(string value)
        {
            return new VariantData(VariantDataType.DisplayString, value);
        }

        public bool ToBoolean()
        {
            return (bool)Read(VariantDataType.Boolean);
        }

        public int ToInt32()
        {
            return (int)Read(VariantDataType.Int32);
        }

        public double ToDouble()
        {
            return (double)Read(VariantDataType.Double);
        }

        public double ToDoubleLength()
        {
            return (double)Read(VariantDataType.DoubleLength);
        }

        public double ToDoubleArea()
        {
            return (double)Read(VariantDataType.DoubleArea);
        }

        public double ToDoubleVolume()
        {
            return (double)Read(VariantDataType.DoubleVolume);
        }

        public DateTime ToDateTime()
        {
            return (DateTime)Read(VariantDataType.DateTime);
        }

        // Text for any type: numbers in invariant culture, booleans "Yes"/"No", dates
        // "yyyy-MM-dd HH:mm:ss".
        public string ToDisplayString()
        {
            switch (_value)
            {
                case string text:
                    return text;
                case bool flag:
                    return flag ? "Yes" : "No";
                case DateTime dateTime:
                    return dateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                default:
                    return Convert.ToString(_value, CultureInfo.InvariantCulture);
            }
        }

        private object Read(VariantDataType dataType)
        {
            if (DataType != dataType)
            {
                throw new InvalidOperationException(string.Format("The value is of type {0}, not {1}.", DataType, dataType));
            }

            return _value;
        }
    }

    /// <summary>
    /// Only these types exist in this stub. The Navisworks enum has more, such as NamedConstant and
    /// IdentifierString, and values of those types cannot be built or read here.
    /// </summary>
    public enum VariantDataType
    {
        None,
        Boolean,
        Int32,
        Double,
        DoubleLength,
        DoubleArea,
        DoubleVolume,
        DateTime,
        DisplayString
    }
}
