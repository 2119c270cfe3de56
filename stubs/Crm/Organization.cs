// Stands in for the CRM server: the organization's records, relationships, known entities and
// registered plugin steps, read from and written back to one JSON file.
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Crm
{
    /// <summary>A one-to-many relationship as the organization keeps it.</summary>
    public class Relationship
    {
        public string SchemaName { get; set; }
        public string ReferencedEntity { get; set; }
        public string ReferencingEntity { get; set; }
        public string ReferencingAttribute { get; set; }
        public string MenuBehavior { get; set; }
        public string MenuLabel { get; set; }
        public Guid Id { get; set; } = Guid.NewGuid();
    }

    /// <summary>A registered plugin step: message, entity, stage and plugin type name.</summary>
    public class Step
    {
        public string Message { get; set; }
        public string Entity { get; set; }
        public int Stage { get; set; }
        public string Plugin { get; set; }
    }

    /// <summary>
    /// One organization in one JSON file. Operations enter and leave it: the file is read when the
    /// outermost operation starts and written when it ends without an exception.
    /// </summary>
    public class Organization
    {
        static readonly JsonSerializerOptions Options = new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

        public string FilePath { get; }
        public List<Entity> Records { get; private set; }
        public List<Relationship> Relationships { get; private set; }
        public List<string> Entities { get; private set; }
        public List<Step> Steps { get; private set; }
        int _depth;

        /// <summary>Opens the organization file, copying the seed there when it does not exist.</summary>
        public Organization(string filePath, string seedPath = null)
        {
            FilePath = filePath;
            if (!File.Exists(filePath))
                File.Copy(seedPath ?? Path.Combine(AppContext.BaseDirectory, "seed-org.json"), filePath);
            Load();
        }

        /// <summary>A service acting as the given user, as the server hands one to a caller.</summary>
        public IOrganizationService ServiceFor(Guid userId) => new OrganizationService(this, userId, 0);

        /// <summary>Runs an operation against the file's current state; saves only when it succeeds.</summary>
        public T Run<T>(Func<T> operation)
        {
            if (_depth++ == 0) Load();
            bool ok = false;
            try
            {
                T result = operation();
                ok = true;
                return result;
            }
            finally
            {
                if (--_depth == 0)
                {
                    if (ok) Save();
                    else Load();
                }
            }
        }

        public Entity Find(string logicalName, Guid id) =>
            Records.FirstOrDefault(r => r.LogicalName == logicalName && r.Id == id);

        /// <summary>Finds a system user by id, full name or e-mail address.</summary>
        public Entity FindUser(string who)
        {
            Guid.TryParse(who, out Guid id);
            return Records.FirstOrDefault(r => r.LogicalName == "systemuser" &&
                (r.Id == id || Same(r.GetAttributeValue<string>("fullname"), who) || Same(r.GetAttributeValue<string>("internalemailaddress"), who)));
        }

        /// <summary>The first system user that holds the System Administrator role.</summary>
        public Entity FirstAdministrator()
        {
            var adminRoles = Records.Where(r => r.LogicalName == "role" && Same(r.GetAttributeValue<string>("name"), "System Administrator")).Select(r => r.Id).ToList();
            var adminIds = Records.Where(r => r.LogicalName == "systemuserroles" && adminRoles.Contains(IdOf(Value(r, "roleid")))).Select(r => IdOf(Value(r, "systemuserid"))).ToList();
            return Records.FirstOrDefault(r => r.LogicalName == "systemuser" && adminIds.Contains(r.Id));
        }

        static bool Same(string a, string b) => a != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        #region Queries

        /// <summary>Runs a QueryExpression or QueryByAttribute; link entities are inner joins.</summary>
        public List<Entity> Query(QueryBase query)
        {
            if (query is QueryByAttribute byAttribute)
            {
                return Records.Where(r => r.LogicalName == byAttribute.EntityName &&
                        byAttribute.Attributes.Select((a, i) => Equal(Value(r, a), byAttribute.Values[i])).All(m => m))
                    .Select(r => Project(r, byAttribute.ColumnSet)).ToList();
            }
            var expression = (QueryExpression)query;
            // Criteria, link entities and the column set are applied, but orders, TopCount and
            // paging are ignored and every match comes back in one list. The server, by contrast,
            // sorts and pages the results.
            return Records.Where(r => r.LogicalName == expression.EntityName && Matches(r, expression.Criteria) && expression.LinkEntities.All(l => Linked(r, l)))
                .Select(r => Project(r, expression.ColumnSet)).ToList();
        }

        /// <summary>
        /// Each link entity is treated as an inner join whatever its JoinOperator. On the server,
        /// an outer join keeps records that have no linked match.
        /// </summary>
        bool Linked(Entity from, LinkEntity link) =>
            Records.Any(r => r.LogicalName == link.LinkToEntityName && Equal(Value(from, link.LinkFromAttributeName), Value(r, link.LinkToAttributeName))
                && Matches(r, link.LinkCriteria) && link.LinkEntities.All(l => Linked(r, l)));

        static bool Matches(Entity record, FilterExpression filter)
        {
            if (filter == null) return true;
            var results = filter.Conditions.Select(c => Matches(record, c)).Concat(filter.Filters.Select(f => Matches(record, f))).ToList();
            if (results.Count == 0) return true;
            return filter.FilterOperator == LogicalOperator.Or ? results.Any(m => m) : results.All(m => m);
        }

        static bool Matches(Entity record, ConditionExpression condition)
        {
            object value = Value(record, condition.AttributeName);
            var values = condition.Values.SelectMany(v => v is IEnumerable list && !(v is string) ? list.Cast<object>() : new[] { v }).ToList();
            // Only Equal, In and NotNull are handled, and any other operator throws
            // NotSupportedException. The server evaluates many more operators, such as NotEqual,
            // Like and Null.
            switch (condition.Operator)
            {
                case ConditionOperator.Equal: return values.Count > 0 && Equal(value, values[0]);
                case ConditionOperator.In: return values.Any(v => Equal(value, v));
                case ConditionOperator.NotNull: return value != null;
                default: throw new NotSupportedException("Condition operator " + condition.Operator + " is not supported");
            }
        }

        /// <summary>An attribute's value; the primary key attribute is the record's id.</summary>
        public static object Value(Entity record, string attribute)
        {
            if (attribute == record.LogicalName + "id") return record.Id;
            return record.Attributes.TryGetValue(attribute, out object value) ? value : null;
        }

        /// <summary>Values compare as the server compares them: ids by value, strings ignoring case.</summary>
        public static bool Equal(object a, object b)
        {
            object x = Key(a), y = Key(b);
            if (x is string s && y is string t) return string.Equals(s, t, StringComparison.OrdinalIgnoreCase);
            return x != null && x.Equals(y);
        }

        static object Key(object value)
        {
            switch (value)
            {
                case EntityReference reference: return reference.Id;
                case OptionSetValue option: return option.Value;
                case string text when Guid.TryParse(text, out Guid id): return id;
                default: return value;
            }
        }

        static Guid IdOf(object value) => value is EntityReference r ? r.Id : value is Guid g ? g : Guid.Empty;

        public static Entity Project(Entity record, ColumnSet columns)
        {
            var copy = new Entity(record.LogicalName, record.Id);
            foreach (var attribute in record.Attributes)
                if (columns == null || columns.AllColumns || columns.Columns.Contains(attribute.Key))
                    copy[attribute.Key] = CopyValue(attribute.Value);
            return copy;
        }

        public static object CopyValue(object value)
        {
            switch (value)
            {
                case EntityReference r: return new EntityReference(r.LogicalName, r.Id) { Name = r.Name };
                case OptionSetValue o: return new OptionSetValue(o.Value);
                default: return value;
            }
        }

        #endregion

        #region The file

        void Load()
        {
            var root = JsonNode.Parse(File.ReadAllText(FilePath));
            Records = root["records"].AsArray().Select(ReadRecord).ToList();
            Relationships = root["relationships"].Deserialize<List<Relationship>>(Options);
            Entities = root["entities"].Deserialize<List<string>>(Options);
            Steps = root["steps"].Deserialize<List<Step>>(Options);
        }

        void Save()
        {
            var root = new JsonObject
            {
                ["entities"] = JsonSerializer.SerializeToNode(Entities, Options),
                ["steps"] = JsonSerializer.SerializeToNode(Steps, Options),
                ["relationships"] = JsonSerializer.SerializeToNode(Relationships, Options),
                ["records"] = new JsonArray(Records.Select(r => (JsonNode)WriteRecord(r)).ToArray()),
            };
            File.WriteAllText(FilePath, root.ToJsonString(Options));
        }

        static Entity ReadRecord(JsonNode node)
        {
            var record = new Entity((string)node["entity"], Guid.Parse((string)node["id"]));
            foreach (var attribute in node["attributes"].AsObject())
                record[attribute.Key] = ReadValue(attribute.Value);
            return record;
        }

        /// <summary>Writes a record in the file's notation: id, entity and typed attributes.</summary>
        public static JsonObject WriteRecord(Entity record)
        {
            var attributes = new JsonObject();
            foreach (var attribute in record.Attributes.OrderBy(a => a.Key, StringComparer.Ordinal))
                attributes[attribute.Key] = WriteValue(attribute.Value);
            return new JsonObject { ["entity"] = record.LogicalName, ["id"] = record.Id.ToString(), ["attributes"] = attributes };
        }

        /// <summary>
        /// Reads a value in the file's notation: a string, true/false, a whole number, {"guid":...},
        /// {"date":...}, {"option":n} or {"entity":...,"id":...}.
        /// </summary>
        public static object ReadValue(JsonNode node)
        {
            switch (node)
            {
                case null: return null;
                case JsonObject o when o.ContainsKey("guid"): return Guid.Parse((string)o["guid"]);
                case JsonObject o when o.ContainsKey("date"): return DateTime.Parse((string)o["date"], null, System.Globalization.DateTimeStyles.RoundtripKind);
                case JsonObject o when o.ContainsKey("option"): return new OptionSetValue((int)o["option"]);
                case JsonObject o when o.ContainsKey("entity"): return new EntityReference((string)o["entity"], Guid.Parse((string)o["id"]));
                case JsonValue v when v.GetValueKind() == JsonValueKind.String: return (string)v;
                case JsonValue v when v.GetValueKind() == JsonValueKind.True || v.GetValueKind() == JsonValueKind.False: return (bool)v;
                case JsonValue v when v.GetValueKind() == JsonValueKind.Number: return (int)v;
                default: throw new FormatException("Unsupported attribute value " + node.ToJsonString());
            }
        }

        static JsonNode WriteValue(object value)
        {
            switch (value)
            {
                case null: return null;
                case string s: return s;
                case bool b: return b;
                case int i: return i;
                case Guid g: return new JsonObject { ["guid"] = g.ToString() };
                case DateTime d: return new JsonObject { ["date"] = d.ToString("o") };
                case OptionSetValue o: return new JsonObject { ["option"] = o.Value };
                case EntityReference r: return new JsonObject { ["entity"] = r.LogicalName, ["id"] = r.Id.ToString() };
                default: throw new FormatException("Unsupported attribute type " + value.GetType().Name);
            }
        }

        #endregion
    }
}
