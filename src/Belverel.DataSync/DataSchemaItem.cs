/*
 * Describes one logical column: its logical name, its names on sides A and B, its data type and
 * length limit, and flags for nullability, uniqueness, ignoring, read-only, compare mode and
 * update triggering. Constructors chain down to the eight-argument form, which runs the
 * parameterless one, so every item starts with Mode TargetNotEqual and TriggerUpdate true. Copy
 * produces a new item with every property carried over, optionally with a different length.
 */
using System;

namespace Belverel.DataSync
{
    public class DataSchemaItem
    {
        private string _columnName;
        private string _columnNameA;
        private string _columnNameB;
        private bool _allowNulls;
        private Type _dataType;
        private bool _ignore;
        private bool _unique;
        private int _length;
        private bool _readonly;
        private DataSchemaCompareMode _mode;
        private bool _triggerUpdate;

        /// <summary>
        /// Leaves the names and type null, the flags false and Length at 0, whereas the
        /// five-argument constructor passes -1.
        /// </summary>
        public DataSchemaItem()
        {
            _mode = DataSchemaCompareMode.TargetNotEqual;
            _triggerUpdate = true;
        }

        /// <summary>
        /// An item without a length limit.
        /// </summary>
        public DataSchemaItem(string name, Type dataType, bool unique, bool ignore, bool allowNull) : this(name, dataType, unique, ignore, allowNull, -1)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataSchemaItem"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="dataType">Type of the data.</param>
        /// <param name="unique">if set to <c>true</c> [unique].</param>
        /// <param name="ignore">if set to <c>true</c> [ignore].</param>
        /// <param name="allowNull">if set to <c>true</c> [allow null].</param>
        /// <param name="maxLength">Length of the max.</param>
        public DataSchemaItem(string name, Type dataType, bool unique, bool ignore, bool allowNull, int maxLength) : this(name, name, name, dataType, unique, ignore, allowNull, maxLength)
        {

        }


        /// <summary>
        /// Initializes a new instance of the <see cref="DataSchemaItem"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="nameA">The name A.</param>
        /// <param name="nameB">The name B.</param>
        /// <param name="dataType">Type of the data.</param>
        /// <param name="unique">if set to <c>true</c> [unique].</param>
        /// <param name="ignore">if set to <c>true</c> [ignore].</param>
        /// <param name="allowNull">if set to <c>true</c> [allow null].</param>
        /// <param name="maxLength">Length of the max.</param>
        public DataSchemaItem(string name, string nameA, string nameB, Type dataType, bool unique, bool ignore, bool allowNull, int maxLength) : this()
        {
            // Only the parameterless constructor's Mode and TriggerUpdate defaults survive; every
            // other field is set here from the arguments, and the six-argument form passes one
            // name for the logical, side A and side B names.
            ColumnName = name;
            ColumnNameA = nameA;
            ColumnNameB = nameB;
            DataType = dataType;
            Unique = unique;
            Ignore = ignore;
            AllowNull = allowNull;
            Length = maxLength;
        }

        /// <summary>
        /// This is the logical name that DataSchema lookups and DataSchemaMapping keys use.
        /// ColumnNameA and ColumnNameB are the names on each side, and a null side name makes
        /// ToValidAMap or ToValidBMap drop the item.
        /// </summary>
        public string ColumnName
        {
            get
            {
                return _columnName;
            }
            set
            {
                _columnName = value;
            }
        }

        public string ColumnNameA
        {
            get
            {
                return _columnNameA;
            }
            set
            {
                _columnNameA = value;
            }
        }

        public string ColumnNameB
        {
            get
            {
                return _columnNameB;
            }
            set
            {
                _columnNameB = value;
            }
        }

        public bool AllowNull
        {
            get
            {
                return _allowNulls;
            }
            set
            {
                _allowNulls = value;
            }
        }

        public Type DataType
        {
            get
            {
                return _dataType;
            }
            set
            {
                _dataType = value;
            }
        }

        public bool Ignore
        {
            get
            {
                return _ignore;
            }
            set
            {
                _ignore = value;
            }
        }

        /// <summary>
        /// DataSchema sets this for primary key columns when built from a DataTable, and
        /// GetUniqueColumns filters on it.
        /// </summary>
        public bool Unique
        {
            get
            {
                return _unique;
            }
            set
            {
                _unique = value;
            }
        }

        /// <summary>
        /// A value of -1 means no length limit, as used by the five-argument constructor and
        /// CopyNoLengthConstraints.
        /// </summary>
        public int Length
        {
            get
            {
                return _length;
            }
            set
            {
                _length = value;
            }
        }

        public bool ReadOnly
        {
            get
            {
                return _readonly;
            }
            set
            {
                _readonly = value;
            }
        }

        public DataSchemaCompareMode Mode
        {
            get
            {
                return _mode;
            }
            set
            {
                _mode = value;
            }
        }

        public bool TriggerUpdate
        {
            get
            {
                return _triggerUpdate;
            }

            set
            {
                _triggerUpdate = value;
            }
        }

        public DataSchemaItem Copy()
        {
            return Copy(Length);
        }

        /// <summary>
        /// Every property is copied except Length, which takes the argument;
        /// CopyNoLengthConstraints passes -1 here and Copy passes the current Length.
        /// </summary>
        public DataSchemaItem Copy(int length)
        {
            return new DataSchemaItem
            {
                ColumnName = this.ColumnName,
                ColumnNameA = this.ColumnNameA,
                ColumnNameB = this.ColumnNameB,
                DataType = this.DataType,
                Unique = this.Unique,
                Ignore = this.Ignore,
                Length = length,
                ReadOnly = this.ReadOnly,
                AllowNull = this.AllowNull,
                Mode = this.Mode,
                TriggerUpdate = this.TriggerUpdate
            };
        }
    }
}
