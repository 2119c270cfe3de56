// Stands in for the CRM server: the organization service that plugins and callers use, with the
// plugin pipeline around Create, Update and Delete and the metadata requests the plugins send.
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;

namespace Crm
{
    /// <summary>
    /// The organization service acting as one user. Operations of a service handed to a plugin
    /// run their own steps one depth deeper.
    /// </summary>
    public class OrganizationService : IOrganizationService
    {
        readonly Organization _org;
        readonly Guid _userId;
        readonly int _depth;

        public OrganizationService(Organization org, Guid userId, int depth)
        {
            _org = org;
            _userId = userId;
            _depth = depth;
        }

        public Guid Create(Entity entity) => _org.Run(() =>
        {
            var target = Organization.Project(entity, null);
            if (target.Id == Guid.Empty) target.Id = Guid.NewGuid();
            RunSteps("Create", target, target, 10, 20);
            var record = Organization.Project(target, null);
            // Only the primary id attribute is added. The server also fills system attributes such
            // as createdon and ownerid, so those are absent from a record retrieved here.
            record[record.LogicalName + "id"] = record.Id;
            _org.Records.Add(record);
            RunSteps("Create", target, target, 40);
            return record.Id;
        });

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet) => _org.Run(() =>
            Organization.Project(Existing(entityName, id), columnSet));

        public void Update(Entity entity) => _org.Run(() =>
        {
            var target = Organization.Project(entity, null);
            if (target.Id == Guid.Empty) target.Id = target.GetAttributeValue<Guid>(target.LogicalName + "id");
            var record = Existing(target.LogicalName, target.Id);
            RunSteps("Update", target, target, 10, 20);
            foreach (var attribute in target.Attributes)
                record[attribute.Key] = Organization.CopyValue(attribute.Value);
            RunSteps("Update", target, target, 40);
            return true;
        });

        public void Delete(string entityName, Guid id) => _org.Run(() =>
        {
            var reference = new EntityReference(entityName, id);
            var record = Existing(entityName, id);
            RunSteps("Delete", reference, null, 10, 20);
            _org.Records.Remove(record);
            RunSteps("Delete", reference, null, 40);
            return true;
        });

        public EntityCollection RetrieveMultiple(QueryBase query) => _org.Run(() =>
            new EntityCollection(_org.Query(query)) { EntityName = (query as QueryExpression)?.EntityName ?? (query as QueryByAttribute)?.EntityName });

        /// <summary>
        /// Associate and Disassociate throw NotSupportedException here, where the server links the
        /// records through the relationship.
        /// </summary>
        public void Associate(string entityName, Guid entityId, Microsoft.Xrm.Sdk.Relationship relationship, EntityReferenceCollection relatedEntities) =>
            throw new NotSupportedException("Associate is not supported");

        public void Disassociate(string entityName, Guid entityId, Microsoft.Xrm.Sdk.Relationship relationship, EntityReferenceCollection relatedEntities) =>
            throw new NotSupportedException("Disassociate is not supported");

        public OrganizationResponse Execute(OrganizationRequest request) => _org.Run(() =>
        {
            OrganizationResponse response;
            switch (request)
            {
                case RetrieveEntityRequest r:
                    var metadata = new EntityMetadata { LogicalName = r.LogicalName };
                    Known(r.LogicalName);
                    typeof(EntityMetadata).GetProperty(nameof(EntityMetadata.OneToManyRelationships)).SetValue(metadata,
                        _org.Relationships.Where(x => x.ReferencedEntity == r.LogicalName).Select(Metadata).ToArray());
                    typeof(EntityMetadata).GetProperty(nameof(EntityMetadata.ManyToOneRelationships)).SetValue(metadata,
                        _org.Relationships.Where(x => x.ReferencingEntity == r.LogicalName).Select(Metadata).ToArray());
                    response = new RetrieveEntityResponse();
                    response.Results["EntityMetadata"] = metadata;
                    break;
                case RetrieveRelationshipRequest r:
                    response = new RetrieveRelationshipResponse();
                    response.Results["RelationshipMetadata"] = Metadata(ExistingRelationship(r.Name));
                    break;
                case CreateOneToManyRequest r:
                    if (_org.Relationships.Any(x => x.SchemaName == r.OneToManyRelationship.SchemaName))
                        throw new InvalidOperationException("A relationship named " + r.OneToManyRelationship.SchemaName + " already exists");
                    var created = new Crm.Relationship
                    {
                        SchemaName = r.OneToManyRelationship.SchemaName,
                        ReferencedEntity = Known(r.OneToManyRelationship.ReferencedEntity),
                        ReferencingEntity = Known(r.OneToManyRelationship.ReferencingEntity),
                        ReferencingAttribute = r.Lookup.SchemaName.ToLower(),
                        MenuBehavior = r.OneToManyRelationship.AssociatedMenuConfiguration?.Behavior?.ToString(),
                        MenuLabel = r.OneToManyRelationship.AssociatedMenuConfiguration?.Label?.LocalizedLabels.FirstOrDefault()?.Label,
                    };
                    _org.Relationships.Add(created);
                    response = new CreateOneToManyResponse();
                    response.Results["RelationshipId"] = created.Id;
                    response.Results["AttributeId"] = Guid.NewGuid();
                    break;
                case UpdateRelationshipRequest r:
                    var updated = ExistingRelationship(r.Relationship.SchemaName);
                    if (r.Relationship is OneToManyRelationshipMetadata oneToMany && oneToMany.AssociatedMenuConfiguration?.Behavior != null)
                        updated.MenuBehavior = oneToMany.AssociatedMenuConfiguration.Behavior.ToString();
                    response = new UpdateRelationshipResponse();
                    break;
                case DeleteRelationshipRequest r:
                    _org.Relationships.Remove(ExistingRelationship(r.Name));
                    response = new DeleteRelationshipResponse();
                    break;
                // Any known entity can be referenced and referencing here, unlike the server,
                // which answers for each entity separately.
                case CanBeReferencedRequest r:
                    Known(r.EntityName);
                    response = new CanBeReferencedResponse();
                    response.Results["CanBeReferenced"] = true;
                    break;
                case CanBeReferencingRequest r:
                    Known(r.EntityName);
                    response = new CanBeReferencingResponse();
                    response.Results["CanBeReferencing"] = true;
                    break;
                // Matching records are removed at once and the returned job id names no job. The
                // server instead queues an asynchronous bulk delete job.
                case BulkDeleteRequest r:
                    foreach (QueryExpression query in r.QuerySet)
                    {
                        var doomed = _org.Query(query).Select(e => e.Id).ToList();
                        _org.Records.RemoveAll(e => e.LogicalName == query.EntityName && doomed.Contains(e.Id));
                    }
                    response = new BulkDeleteResponse();
                    response.Results["JobId"] = Guid.NewGuid();
                    break;
                default:
                    throw new NotSupportedException("The request " + request.RequestName + " is not supported");
            }
            return response;
        });

        /// <summary>Runs the registered steps of the given stages for this message and entity.</summary>
        void RunSteps(string message, object target, Entity entity, params int[] stages)
        {
            string entityName = entity?.LogicalName ?? ((EntityReference)target).LogicalName;
            Guid id = entity?.Id ?? ((EntityReference)target).Id;
            var organization = _org.Records.First(r => r.LogicalName == "organization");
            foreach (int stage in stages)
            {
                foreach (var step in _org.Steps.Where(s => s.Message == message && s.Entity == entityName && s.Stage == stage).ToList())
                {
                    // The context carries Target as its only input and no pre or post entity
                    // images, unlike the server, which supplies the images registered on a step.
                    // No depth limit is checked either, where the server stops a chain of steps
                    // that goes past its maximum depth.
                    var context = new PluginExecutionContext
                    {
                        MessageName = message,
                        PrimaryEntityName = entityName,
                        PrimaryEntityId = id,
                        Stage = stage,
                        Depth = _depth + 1,
                        UserId = _userId,
                        InitiatingUserId = _userId,
                        OrganizationId = organization.Id,
                        OrganizationName = organization.GetAttributeValue<string>("name"),
                    };
                    context.InputParameters["Target"] = target;
                    var pluginType = Type.GetType(step.Plugin, true);
                    var plugin = (IPlugin)Activator.CreateInstance(pluginType);
                    plugin.Execute(new ServiceProvider(context, new ServiceFactory(_org, context.Depth)));
                }
            }
        }

        /// <summary>
        /// A missing record raises InvalidOperationException here, while the server raises a
        /// FaultException of OrganizationServiceFault.
        /// </summary>
        Entity Existing(string entityName, Guid id) =>
            _org.Find(entityName, id) ?? throw new InvalidOperationException(entityName + " With Id = " + id + " Does Not Exist");

        Crm.Relationship ExistingRelationship(string schemaName) =>
            _org.Relationships.FirstOrDefault(x => x.SchemaName == schemaName) ?? throw new InvalidOperationException("Could not find a relationship with schema name " + schemaName);

        string Known(string entityName) =>
            _org.Entities.Contains(entityName) ? entityName : throw new InvalidOperationException("Could not find an entity with logical name " + entityName);

        static OneToManyRelationshipMetadata Metadata(Crm.Relationship relationship) => new OneToManyRelationshipMetadata
        {
            MetadataId = relationship.Id,
            SchemaName = relationship.SchemaName,
            ReferencedEntity = relationship.ReferencedEntity,
            ReferencingEntity = relationship.ReferencingEntity,
            ReferencingAttribute = relationship.ReferencingAttribute,
            AssociatedMenuConfiguration = new AssociatedMenuConfiguration
            {
                Behavior = relationship.MenuBehavior == null ? (AssociatedMenuBehavior?)null : Enum.Parse<AssociatedMenuBehavior>(relationship.MenuBehavior),
                Label = new Label(relationship.MenuLabel ?? relationship.ReferencedEntity, 1033),
            },
        };
    }
}
