using System;
using System.Globalization;

namespace Belverel.DataSync
{
    /// <summary>
    /// A date without a time of day, used as a column's DataType for date-only values.
    /// </summary>
    public readonly struct Date
    {
        public Date(DateTime value)
        {
            Value = value.Date;
        }

        public DateTime Value { get; }

        public override string ToString() => Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
}
