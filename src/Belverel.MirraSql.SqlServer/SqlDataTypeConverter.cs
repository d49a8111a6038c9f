using System;
using System.Globalization;
using Belverel.DataSync;

namespace Belverel.MirraSql.SqlServer
{
    /// <summary>
    /// How text read from SQL Server is trimmed before it is stored.
    /// </summary>
    public enum TextTrimMode
    {
        None,
        Right
    }

    public static class SqlDataTypeConverter
    {
        /// <summary>
        /// Converts a value read from SQL Server to the column's type; fixed-length text loses its
        /// trailing padding under TextTrimMode.Right.
        /// </summary>
        public static object ConvertTo(object value, Type dataType, TextTrimMode trimMode)
        {
            if (value is string text && trimMode == TextTrimMode.Right)
            {
                value = text.TrimEnd();
            }

            return DataSchemaTypeConverter.ConvertTo(value, dataType, CultureInfo.InvariantCulture);
        }
    }
}
