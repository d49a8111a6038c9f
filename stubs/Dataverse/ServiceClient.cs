// Stand-in for the Dataverse ServiceClient (Dataverse is a cloud service behind an Azure sign-in
// and cannot be reached here). The connection string's Url names a JSON file on this machine that
// holds the tables, their metadata and rows; queries are evaluated for real over those rows, on the
// real Microsoft.Xrm.Sdk request, response, query and metadata types. The file's shape is in the
// README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace Microsoft.PowerPlatform.Dataverse.Client
{
    /// <summary>
    /// Answers Dataverse requests from a local JSON file instead of the service. The constructor
    /// parses the file named by the connection string's Url, and Execute builds metadata from its
    /// "tables" object. RetrieveMultiple filters, sorts, cuts and pages a table's rows in memory,
    /// then copies out the requested columns. Each value is typed by its attribute's declared type
    /// in the file.
    /// </summary>
    public class ServiceClient : IDisposable
    {
        private readonly JsonDocument _document;
        private readonly JsonElement _tables;

        public ServiceClient(string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            _document = JsonDocument.Parse(File.ReadAllText((string)builder["Url"]));
            _tables = _document.RootElement.GetProperty("tables");
        }

        /// <summary>
        /// Releases the parsed file; the client cannot be used after this.
        /// </summary>
        public void Dispose() => _document.Dispose();

        public bool EnableAffinityCookie { get; set; } = true;

        /// <summary>
        /// Only the three metadata and RetrieveMultiple requests are served here; any other
        /// request, which the real client sends to the service, throws NotSupportedException.
        /// </summary>
        public OrganizationResponse Execute(OrganizationRequest request)
        {
            switch (request)
            {
                case RetrieveEntityRequest entityRequest:
                    var entityResponse = new RetrieveEntityResponse();
                    entityResponse.Results["EntityMetadata"] = ToMetadata(entityRequest.LogicalName, entityRequest.EntityFilters.HasFlag(EntityFilters.Attributes));
                    return entityResponse;
                case RetrieveAllEntitiesRequest allRequest:
                    var allResponse = new RetrieveAllEntitiesResponse();
                    allResponse.Results["EntityMetadata"] = _tables.EnumerateObject().Select(t => ToMetadata(t.Name, allRequest.EntityFilters.HasFlag(EntityFilters.Attributes))).ToArray();
                    return allResponse;
                case RetrieveMultipleRequest multipleRequest:
                    var multipleResponse = new RetrieveMultipleResponse();
                    multipleResponse.Results["EntityCollection"] = RetrieveMultiple(multipleRequest.Query);
                    return multipleResponse;
                default:
                    throw new NotSupportedException(request.RequestName);
            }
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            // Only QueryExpression is handled; a FetchExpression or QueryByAttribute, which the
            // real client accepts, fails this cast.
            var qe = (QueryExpression)query;
            var table = Table(qe.EntityName);
            IEnumerable<Entity> rows = table.GetProperty("rows").EnumerateArray().Select(r => ToEntity(qe.EntityName, table, r)).ToList();

            // Only top-level conditions are applied, each with its first value and all joined by
            // AND. The filter's Or operator, nested filters and link-entities are ignored, and
            // operators beyond the six in Matches throw, whereas Dataverse honours all of these.
            foreach (var condition in qe.Criteria.Conditions)
            {
                AttributeType(qe.EntityName, table, condition.AttributeName);
                var value = condition.Values.FirstOrDefault();
                rows = rows.Where(e => Matches(condition.Operator, Compare(e.GetAttributeValue<object>(condition.AttributeName), value))).ToList();
            }

            IOrderedEnumerable<Entity> ordered = null;

            foreach (var order in qe.Orders)
            {
                AttributeType(qe.EntityName, table, order.AttributeName);
                Func<Entity, object> key = e => Comparable(e.GetAttributeValue<object>(order.AttributeName));
                ordered = order.OrderType == OrderType.Ascending
                    ? ordered == null ? rows.OrderBy(key, Comparer<object>.Create(Compare)) : ordered.ThenBy(key, Comparer<object>.Create(Compare))
                    : ordered == null ? rows.OrderByDescending(key, Comparer<object>.Create(Compare)) : ordered.ThenByDescending(key, Comparer<object>.Create(Compare));
            }

            var list = (ordered ?? rows).ToList();

            if (qe.TopCount.HasValue)
            {
                list = list.Take(qe.TopCount.Value).ToList();
            }

            var result = new EntityCollection { EntityName = qe.EntityName };

            // Without PageInfo every matching row comes back at once, where Dataverse returns at
            // most 5000 per page. The cookie here only echoes the page number, and the cookie sent
            // in the query is never read.
            if (qe.PageInfo != null && qe.PageInfo.Count > 0)
            {
                var start = (Math.Max(qe.PageInfo.PageNumber, 1) - 1) * qe.PageInfo.Count;
                result.MoreRecords = list.Count > start + qe.PageInfo.Count;
                result.PagingCookie = $"<cookie page=\"{qe.PageInfo.PageNumber}\" />";
                list = list.Skip(start).Take(qe.PageInfo.Count).ToList();
            }

            foreach (var row in list)
            {
                var entity = new Entity(row.LogicalName, row.Id);
                var columns = qe.ColumnSet.AllColumns ? row.Attributes.Keys.ToList() : qe.ColumnSet.Columns.ToList();

                foreach (var column in columns)
                {
                    AttributeType(qe.EntityName, table, column);

                    if (row.Attributes.TryGetValue(column, out var value))
                    {
                        entity[column] = value;
                    }
                }

                result.Entities.Add(entity);
            }

            return result;
        }

        private JsonElement Table(string logicalName)
        {
            return _tables.TryGetProperty(logicalName, out var table) ? table : throw new InvalidOperationException($"Could not find an entity with the name '{logicalName}'.");
        }

        private static string AttributeType(string tableName, JsonElement table, string attribute)
        {
            return table.GetProperty("attributes").TryGetProperty(attribute, out var metadata)
                ? metadata.GetProperty("type").GetString()
                : throw new InvalidOperationException($"'{tableName}' entity doesn't contain attribute with Name = '{attribute}'.");
        }

        private static Entity ToEntity(string tableName, JsonElement table, JsonElement row)
        {
            var entity = new Entity(tableName);

            foreach (var value in row.EnumerateObject().Where(v => v.Value.ValueKind != JsonValueKind.Null))
            {
                entity[value.Name] = ToValue(AttributeType(tableName, table, value.Name), value.Value);
            }

            var primaryId = table.GetProperty("primaryIdAttribute").GetString();

            if (entity.Contains(primaryId))
            {
                entity.Id = (Guid)entity[primaryId];
            }

            return entity;
        }

        /// <summary>
        /// Values come back typed as Dataverse returns them for the attribute's type.
        /// </summary>
        private static object ToValue(string type, JsonElement value)
        {
            switch (type)
            {
                case "Lookup":
                case "Customer":
                case "Owner":
                    return new EntityReference(value.GetProperty("logicalName").GetString(), value.GetProperty("id").GetGuid())
                    {
                        Name = value.TryGetProperty("name", out var name) ? name.GetString() : null
                    };
                case "Picklist":
                case "State":
                case "Status":
                    return new OptionSetValue(value.GetInt32());
                case "Money": return new Money(value.GetDecimal());
                case "BigInt": return value.GetInt64();
                case "Integer": return value.GetInt32();
                case "Double": return value.GetDouble();
                case "Decimal": return value.GetDecimal();
                case "Boolean": return value.GetBoolean();
                case "DateTime": return value.GetDateTime().ToUniversalTime();
                case "Uniqueidentifier": return value.GetGuid();
                default: return value.GetString();
            }
        }

        private EntityMetadata ToMetadata(string logicalName, bool withAttributes)
        {
            var table = Table(logicalName);
            var metadata = new EntityMetadata { LogicalName = logicalName };
            Set(metadata, nameof(EntityMetadata.PrimaryIdAttribute), table.GetProperty("primaryIdAttribute").GetString());
            Set(metadata, nameof(EntityMetadata.CollectionSchemaName), table.TryGetProperty("collectionSchemaName", out var collection) ? collection.GetString() : null);

            if (withAttributes)
            {
                Set(metadata, nameof(EntityMetadata.Attributes), table.GetProperty("attributes").EnumerateObject().Select(ToAttributeMetadata).ToArray());
            }

            return metadata;
        }

        private static AttributeMetadata ToAttributeMetadata(JsonProperty attribute)
        {
            var a = attribute.Value;
            var type = Enum.Parse<AttributeTypeCode>(a.GetProperty("type").GetString(), true);
            var maxLength = a.TryGetProperty("maxLength", out var length) ? length.GetInt32() : (int?)null;

            // Only String, Memo and DateTime get their own metadata classes; other types come back
            // as plain AttributeMetadata, without the lookup targets or option sets the service
            // gives.
            AttributeMetadata metadata = type switch
            {
                AttributeTypeCode.String => new StringAttributeMetadata { MaxLength = maxLength },
                AttributeTypeCode.Memo => new MemoAttributeMetadata { MaxLength = maxLength },
                AttributeTypeCode.DateTime => new DateTimeAttributeMetadata
                {
                    DateTimeBehavior = a.TryGetProperty("dateTimeBehavior", out var behavior) ? behavior.GetString() : DateTimeBehavior.UserLocal
                },
                _ => new AttributeMetadata()
            };

            metadata.LogicalName = attribute.Name;
            metadata.RequiredLevel = new AttributeRequiredLevelManagedProperty(
                a.TryGetProperty("requiredLevel", out var required) ? Enum.Parse<AttributeRequiredLevel>(required.GetString(), true) : AttributeRequiredLevel.None);
            Set(metadata, nameof(AttributeMetadata.AttributeType), type);
            Set(metadata, nameof(AttributeMetadata.AttributeOf), a.TryGetProperty("attributeOf", out var parent) ? parent.GetString() : null);
            Set(metadata, nameof(AttributeMetadata.IsValidForRead), a.TryGetProperty("validForRead", out var readable) ? readable.GetBoolean() : true);
            return metadata;
        }

        /// <summary>
        /// Metadata properties with internal setters are set by reflection.
        /// </summary>
        private static void Set(object target, string property, object value)
        {
            target.GetType().GetProperty(property).GetSetMethod(true).Invoke(target, new[] { value });
        }

        private static object Comparable(object value)
        {
            switch (value)
            {
                case EntityReference reference: return reference.Id;
                case OptionSetValue option: return option.Value;
                case Money money: return money.Value;
                default: return value;
            }
        }

        /// <summary>
        /// Nulls sort first; numbers compare by value whatever their type.
        /// </summary>
        private static int Compare(object x, object y)
        {
            x = Comparable(x);
            y = Comparable(y);

            if (x == null || y == null) return x == null ? (y == null ? 0 : -1) : 1;
            if (x is IConvertible && y is IConvertible && !(x is string) && !(y is string) && !(x is DateTime) && !(y is DateTime) && !(x is bool))
            {
                return Convert.ToDecimal(x).CompareTo(Convert.ToDecimal(y));
            }

            // Text compares case-sensitively here, whereas Dataverse compares text without regard
            // to case.
            return Comparer.DefaultInvariant.Compare(x, y);
        }

        private static bool Matches(ConditionOperator op, int comparison)
        {
            switch (op)
            {
                case ConditionOperator.Equal: return comparison == 0;
                case ConditionOperator.NotEqual: return comparison != 0;
                case ConditionOperator.GreaterThan: return comparison > 0;
                case ConditionOperator.GreaterEqual: return comparison >= 0;
                case ConditionOperator.LessThan: return comparison < 0;
                case ConditionOperator.LessEqual: return comparison <= 0;
                default: throw new NotSupportedException(op.ToString());
            }
        }
    }
}
