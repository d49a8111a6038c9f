/*
 * Holds one resolved column pairing produced by DataSchema.ToColumnMappingInfo: the name on the
 * mapped side, the logical column name and its type.
 */
using System;

namespace Belverel.DataSync
{
    public class DataSchemaMapColumnInfo
    {
        private string _columnName;
        private string _tableColumnName;
        private Type _dataType;

        /// <summary>
        /// The column's name on the side chosen by the DataSchemaMapping, stored in the field named
        /// _columnName.
        /// </summary>
        public string SourceColumnName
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

        public string TableColumnName
        {
            get
            {
                return _tableColumnName; 
            }
            set
            {
                _tableColumnName = value;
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
    }
}
