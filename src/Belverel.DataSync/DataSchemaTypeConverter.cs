/*
 * Converts loosely typed values, typically text, DBNull or sequences, into a requested target
 * type. The three-argument ConvertTo does all the work, and the shorter overloads only add the
 * current culture or the generic cast. Text is trimmed and then routed to the helpers: booleans go
 * through the word lists, Guids and Date values are parsed, and numbers ending in a percent sign
 * go through the percent helpers. The sequence helpers let sequences become comma-joined text or
 * string arrays, and a sequence with no non-null items becomes null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Belverel.DataSync
{
    public static partial class DataSchemaTypeConverter
    {
        /// <summary>
        /// When the result may be null, T should be a reference or nullable type, because unboxing
        /// null into a plain value type throws.
        /// </summary>
        public static T ConvertTo<T>(object value)
        {
            return (T)ConvertTo(value, typeof(T));
        }

        /// <summary>
        /// Parsing follows the calling thread's current culture, so "3,5" reads differently under a
        /// comma-decimal culture than under a dot-decimal one.
        /// </summary>
        public static object ConvertTo(object value, Type dataType)
        {
            return ConvertTo(value, dataType, System.Globalization.CultureInfo.CurrentCulture); 
        }

        public static T ConvertTo<T>(object value, System.Globalization.CultureInfo culture)
        {
            return (T) ConvertTo(value, typeof(T), culture);
        }

        /// <summary>
        /// Converts a value to dataType (or its nullable form); DBNull, null and blank text give
        /// null, and text that cannot be read as the type throws.
        /// </summary>
        public static object ConvertTo(object value, Type dataType, System.Globalization.CultureInfo culture)
        {
            if (value == null || value == DBNull.Value) return null;

            // A nullable target is reduced to its underlying type, so int? is handled as int and a
            // null result still fits it.
            var type = Nullable.GetUnderlyingType(dataType) ?? dataType;

            // A value that already has the target type is returned as is, with no culture
            // formatting; for example, boxed 5 asked as int? returns 5.
            if (type.IsInstanceOfType(value)) return value;

            if (type == typeof(string))
            {
                // Sequences become comma separated text, and an empty one null.
                if (value is IEnumerable<object> || value is IEnumerable<string>)
                {
                    // A string sequence can be cast here because sequence variance lets a string
                    // sequence stand in for an object sequence.
                    return IsEmptyValue(value) ? null : string.Join(",", (IEnumerable<object>)value);
                }

                return value is IFormattable formattable ? formattable.ToString(null, culture) : value.ToString();
            }

            if (type == typeof(string[]))
            {
                // A string is split on commas with no trimming, so "a, b" gives "a" and " b"; any
                // other value is treated as an object sequence.
                return value is string list ? list.Split(',') : ToArray<string>((IEnumerable<object>)value);
            }

            if (value is string text)
            {
                // Trimming first means " 42 " parses as 42, and whitespace-only text counts as
                // blank.
                text = text.Trim();

                if (text.Length == 0) return null;
                if (type == typeof(bool)) return ToBoolean(text);
                if (type == typeof(Guid)) return Guid.Parse(text);
                // Date is built from a DateTime parsed with the given culture.
                if (type == typeof(Date)) return new Date(DateTime.Parse(text, culture));

                // Percentages are read as their number.
                if (IsNumericType(type) && text.EndsWith("%"))
                {
                    text = text.Substring(0, text.Length - 1);

                    if (type == typeof(double)) return ToPercent(double.Parse(text, culture));
                    if (type == typeof(float)) return ToPercent(float.Parse(text, culture));

                    // The int, long and decimal targets are parsed as decimal and then changed to
                    // the target, so "12%" asked as int gives 12.
                    return Convert.ChangeType(ToPercent(decimal.Parse(text, culture)), type, culture);
                }

                return Convert.ChangeType(text, type, culture);
            }

            // Convert.ChangeType has no Guid path, so a byte array is passed to the Guid
            // constructor, which needs exactly 16 bytes.
            if (type == typeof(Guid) && value is byte[] bytes) return new Guid(bytes);
            // A DateTimeOffset keeps its clock time and drops its offset.
            if (type == typeof(Date)) return new Date(value is DateTimeOffset offset ? offset.DateTime : Convert.ToDateTime(value, culture));
            // A Date or DateTimeOffset source is unwrapped into a DateTime so that the final
            // ChangeType can handle it.
            if (value is Date date) value = date.Value;
            if (value is DateTimeOffset dateTimeOffset) value = dateTimeOffset.DateTime;
            // Enum.ToObject takes an integral value, so 2 becomes the member whose value is 2.
            if (type.IsEnum) return Enum.ToObject(type, value);

            return Convert.ChangeType(value, type, culture);
        }

        /// <summary>
        /// Compared ignoring case; any string in neither list goes to Convert.ToBoolean, which
        /// throws on text it cannot read.
        /// </summary>
        private static readonly string[] TrueStrings = { "Y", "YA", "YAS", "YES", "TRUE", "1" };

        private static readonly string[] FalseStrings = { "N", "NO", "FALSE", "0" };

        /// <summary>
        /// The true list is checked first, and each comparison ignores case, so "yes" and "YES"
        /// both give true.
        /// </summary>
        private static bool ToBoolean(string s)
        {
            foreach (var str in TrueStrings)
            {
                if (s.Equals(str, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            foreach (var str in FalseStrings)
            {
                if (s.Equals(str, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return Convert.ToBoolean(s);
        }

        /// <summary>
        /// Values that are not one of these sequence types count as empty.
        /// </summary>
        private static bool IsEmptyValue(object value)
        {
            // A List<int> is not an object sequence, because variance does not cover value types,
            // so the byte, int and long cases are needed to catch such sequences.
            switch (value)
            {
                case IEnumerable<string> iEnString:
                    return IsEmptyValue(iEnString);
                case IEnumerable<byte> iEnByte:
                    return IsEmptyValue(iEnByte);
                case IEnumerable<int> iEnInt:
                    return IsEmptyValue(iEnInt);
                case IEnumerable<long> iEnLong:
                    return IsEmptyValue(iEnLong);
                case IEnumerable<object> iEnObject:
                    return IsEmptyValue(iEnObject);
                default:
                    return true;
            }
        }

        /// <summary>
        /// The first item is enough to settle the answer, and a value sequence cannot hold nulls,
        /// so no null check is needed.
        /// </summary>
        private static bool IsEmptyValue(IEnumerable<byte> items)
        {
            foreach (var item in items)
            {
                return false;
            }

            return true;
        }

        private static bool IsEmptyValue(IEnumerable<int> items)
        {
            foreach (var item in items)
            {
                return false;
            }

            return true;
        }

        private static bool IsEmptyValue(IEnumerable<long> items)
        {
            foreach (var item in items)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A string sequence holding only nulls counts as empty, the same as a sequence with no
        /// items.
        /// </summary>
        private static bool IsEmptyValue(IEnumerable<string> items)
        {
            foreach (var item in items)
            {
                if (item != null)
                {
                    return false;
                }
            }

            return true;
        }

        private static bool IsEmptyValue(IEnumerable<object> items)
        {
            foreach (var item in items)
            {
                if (item != null)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Converts non-null items to T; returns null rather than an empty array when none remain.
        /// </summary>
        private static T[] ToArray<T>(IEnumerable<object> items)
        {
            // Each item is converted with the current culture, not with any culture passed to the
            // outer call.
            var list = new List<T>();

            foreach (var item in items)
            {
                if (item != null)
                {
                    list.Add(DataSchemaTypeConverter.ConvertTo<T>(item));
                }
            }

            if (list.Count == 0)
            {
                return null;
            }

            return list.ToArray();
        }

        private static decimal ToPercent(decimal value)
        {
            return value / 1.0000000000000000000000000000M;
        }

        private static double ToPercent(double value)
        {
            return value / 1.0;
        }

        private static float ToPercent(float value)
        {
            return value / 1.0f;
        }

        /// <summary>
        /// Only int, long, double, decimal and float count; short, byte and other numeric types do
        /// not.
        /// </summary>
        private static bool IsNumericType(Type tDataType)
        {
            if (tDataType == typeof(int)) return true;
            if (tDataType == typeof(long)) return true;
            if (tDataType == typeof(double)) return true;
            if (tDataType == typeof(decimal)) return true;
            if (tDataType == typeof(float)) return true;

            return false;
        }
    }
}
