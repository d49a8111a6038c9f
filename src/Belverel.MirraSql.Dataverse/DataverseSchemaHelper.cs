/*
 * Builds a default DataSchema from a Dataverse table's attribute metadata. Attributes are visited
 * in name order, with the primary id first. Unreadable attributes and dependent display-name
 * attributes are dropped. Each kept attribute becomes a DataSchemaItem with a .NET type chosen
 * from its AttributeType, a nullability taken from its required level, and a maximum length taken
 * from string or memo metadata. The nested SortByName comparer supplies the ordering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk.Metadata;
using Belverel.DataSync;

namespace Belverel.MirraSql.Dataverse
{
    public static class DataverseSchemaHelper
    {
        /// <summary>
        /// columns maps each logical name to its metadata. entityId is the primary id attribute
        /// name, which sorts first and is the only item whose flag from columnName.Equals(entityId)
        /// is true.
        /// </summary>
        public static DataSchema GetDefaultDataSchema(IDictionary<string, AttributeMetadata> columns, string entityId)
        {
            var sorter = new SortByName(entityId);
            var result = new DataSchema();

            foreach (var columnName in columns.Keys.OrderBy(s => s, sorter))
            {
                // Each column starts as a nullable string, and the required-level check and the
                // type switch below change that.
                var type = typeof(string);

                var allowNull = true;

                // A null IsValidForRead counts as readable; only an explicit false drops the
                // column.
                if (columns[columnName].IsValidForRead is { } valid && !valid)
                {
                    continue;
                }

                // overwritetime never enters the schema, because the whole body is skipped for it.
                if (!columnName.Equals("overwritetime"))
                {
                    // AttributeOf names the attribute this one is derived from, such as the lookup
                    // behind a name or type column.
                    var attributeOf = columns[columnName].AttributeOf;

                    if (attributeOf != null)
                    {
                        // A derived column is kept only if its parent is present and readable, and
                        // never when it ends in 'name'. So for a lookup 'ownerid', 'owneridname'
                        // is dropped while 'owneridtype' stays.
                        if (!columns.ContainsKey(attributeOf))
                        {
                            continue;
                        }

                        if (columns[attributeOf].IsValidForRead is { } attributeValid && !attributeValid)
                        {
                            continue;
                        }

                        if (columnName.EndsWith("name"))
                        {
                            continue;
                        }
                    }

                    // Only SystemRequired makes a column non-nullable; every other level leaves it
                    // nullable.
                    var required = columns[columnName].RequiredLevel.Value.ToString();

                    if (required.Equals("SystemRequired", StringComparison.OrdinalIgnoreCase))
                    {
                        allowNull = false;
                    }

                    // Columns ending in 'idname' stay nullable even when they are system required.
                    if (columnName.EndsWith("idname", StringComparison.OrdinalIgnoreCase))
                    {
                        allowNull = true;
                    }

                    // The AttributeType name is lowercased before matching, which is why every
                    // case is written in lowercase. Lookup, owner and customer are stored as the
                    // referenced Guid, and picklist, state and status are stored as int.
                    switch (columns[columnName].AttributeType?.ToString().ToLowerInvariant())
                    {
                        case "uniqueidentifier":
                            {
                                type = typeof(Guid);
                                break;
                            }
                        case "lookup":
                            {
                                type = typeof(Guid);
                                break;
                            }
                        case "picklist":
                            {
                                type = typeof(int);
                                break;
                            }
                        case "double":
                            {
                                type = typeof(double);
                                break;
                            }
                        case "integer":
                            {
                                type = typeof(int);
                                break;
                            }
                        case "money":
                            {
                                type = typeof(decimal);
                                break;
                            }
                        case "datetime":
                            {
                                // A date-only datetime maps to the Date type; any other
                                // DateTimeBehavior, or a missing one, maps to DateTime.
                                if (columns[columnName] is DateTimeAttributeMetadata dbc && dbc.DateTimeBehavior?.Value == "DateOnly")
                                {
                                    type = typeof(Date);
                                    break;
                                }

                                type = typeof(DateTime);
                                break;
                            }
                        case "boolean":
                            {
                                type = typeof(bool);
                                break;
                            }
                        case "decimal":
                            {
                                type = typeof(decimal);
                                break;
                            }
                        case "owner":
                            {
                                type = typeof(Guid);
                                break;
                            }
                        case "entityname":
                            {
                                type = typeof(string);
                                break;
                            }
                        case "customer":
                            {
                                type = typeof(Guid);
                                break;
                            }
                        case "state":
                            {
                                type = typeof(int);
                                break;
                            }
                        case "status":
                            {
                                type = typeof(int);
                                break;
                            }
                        case "bigint":
                            {
                                type = typeof(long);
                                break;
                            }
                        case "partylist":
                            {
                                type = typeof(string[]);
                                break;
                            }
                        case "image":
                            {
                                type = typeof(byte[]);
                                break;
                            }
                        // Any type not listed above, such as string or memo, is stored as string.
                        default:
                            {
                                type = typeof(string);
                                break;
                            }
                    }

                    // -1 means no length limit, and it stays that way for columns that are not
                    // string or memo.
                    var length = -1;

                    if (columns[columnName] is StringAttributeMetadata sbc)
                    {
                        length = sbc.MaxLength ?? -1;
                    }
                    else if (columns[columnName] is MemoAttributeMetadata mamc)
                    {
                        length = mamc.MaxLength ?? -1;
                    }

                    // A derived type column such as 'owneridtype' holds a table logical name and
                    // gets a fixed length of 100.
                    if (columnName == $"{attributeOf}type")
                    {
                        length = 100;
                    }

                    // Can't have a Text field of 4000, has to be NVarchar(MAX) so reset it to -1.
                    if (length > 4000)
                    {
                        length = -1;
                    }
                    
                    // For example, with entityId 'accountid' the 'accountid' item is the only one
                    // whose key flag is true, and its allowNull follows its required level.
                    result.Map.Add(new DataSchemaItem(columnName, type, columnName.Equals(entityId), false, allowNull, length));
                }
            }

            return result;
        }

        /// <summary>
        /// Orders names with the primary key before all others, then by current-culture string
        /// comparison; a null name never matches the key. For example, with key 'accountid',
        /// 'accountid' comes before 'accountcategorycode' even though culture order would put it
        /// after.
        /// </summary>
        private class SortByName : IComparer<string>
        {
            private string PrimaryKey { get; set; }

            public SortByName(string primaryKey)
            {
                this.PrimaryKey = primaryKey;
            }

            public int Compare(string x, string y)
            {
                if ((x != null && x.Equals(this.PrimaryKey)) && (y != null && y.Equals(this.PrimaryKey)))
                {
                    return 0;
                }

                if (x != null && x.Equals(this.PrimaryKey))
                {
                    return -1;
                }

                if (y != null && y.Equals(this.PrimaryKey))
                {
                    return 1;
                }

                return string.Compare(x, y, StringComparison.CurrentCulture);
            }
        }
    }
}
