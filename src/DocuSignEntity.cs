/*
 * Guards the create, update and delete of docusign_entity records, and keeps each record paired
 * with a one-to-many relationship from its target entity to docusign_status. Execute checks the
 * calling user's plugin permission, then routes by message name and by the type of the Target
 * parameter: an Entity for create and update, an EntityReference for delete. Create builds the
 * relationship at pre-validation. Update shows or hides that relationship's associated menu when
 * the enabled features cross between none and some. Delete removes the relationship before the
 * record goes. A static paging helper lists the entities that annotation relates to, each merged
 * with its existing docusign_entity row.
 */
using DocuSign.EntityModels;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Metadata.Query;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using DocuSign.DSREST;

namespace DocuSign
{
    /// <summary>
    /// Holds no instance state; each method receives the organization service and the models it
    /// works on as arguments.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class DocuSignEntity : IPlugin
    {

        public void Execute(IServiceProvider serviceProvider)
        {
            IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            // The service runs as the calling user, so the retrieves and metadata changes below
            // are made with that user's privileges.
            IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);
            UserModel user = service.GetUserById(context.UserId, true);
            // Users without plugin permission leave at once, and the message proceeds with none of
            // the checks below.
            if (!user.HasPluginPermission())
            {
                return;
            }

            // Users holding the DocuSign trace role get a DSCrmTrace built over the provider;
            // everyone else gets the platform tracing service.
            ITracingService trace = user.HasDocuSignTraceRole() ? new DSCrmTrace( serviceProvider, true) : (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            // The InputParameters collection contains all the data passed in the message request.

            if (context.InputParameters.Contains("Target") &&
                context.InputParameters["Target"] is Entity)
            {
                // Obtain the target entity from the input parameters.  
                Entity entity = (Entity)context.InputParameters["Target"];
                DocuSignEntityModel entityModel = new DocuSignEntityModel(entity);
                // Lowercasing here means that the EntityLogicalName copied from Name on create is
                // lowercase too.
                if (!entityModel.Name.IsNullOrEmpty())
                {
                    entityModel.Name = entityModel.Name.ToLower();
                }
                switch (context.MessageName.ToLower())
                {
                    case "create":

                        trace.Trace(string.Format("{0} Execute {1} stage:'{2}' depth:'{3}'", DocuSignEntityModel.LOGICAL_NAME, context.MessageName, context.Stage.ToString(), context.Depth.ToString()));
                        switch(context.Stage)
                        {
                            // Only pre-validation does work on create; other stages just trace.
                            // Pre-validation runs before the platform transaction, so a throw here
                            // rejects the create.
                            case Extensions.PLUGIN_STAGE_PRE_VALIDATION:
                                if(!user.HasAdminRole())
                                {
                                    throw new InvalidPluginExecutionException("Only admins can create docusign_entity entities");
                                }
                                DocuSignAccountConfigModel configModel = null;
                                // The out parameter supplies the account configuration used as the
                                // default reference below.
                                if (!service.AlreadyHasValidDocuSignConfigurationEntity(out configModel))
                                {
                                    throw new InvalidPluginExecutionException("Cannot create DocuSign Entities without a DocuSign Account Configuration");
                                }

                                // On create, EntityLogicalName always mirrors the lowercased Name,
                                // and any value sent for it is overwritten.
                                entityModel.EntityLogicalName = entityModel.Name;
                                // A missing configuration reference, or one with an empty Guid,
                                // falls back to the configuration found above.
                                if (entityModel.DocuSignAccountConfigRef == null || entityModel.DocuSignAccountConfigRef.Id == Guid.Empty)
                                {
                                    entityModel.DocuSignAccountConfigRef = configModel.UnderlyingEntity.ToEntityReference(); 
                                }

                                // The relationship is built before the record exists; if this
                                // throws, the create is rejected.
                                CreateDocuSignEntityRelationships(service, entityModel, trace);

                                break;
                        }
                        trace.Trace(string.Format("Completed: {0} Execute- {1} stage: '{2}' primaryEntity: '{3}'", DocuSignEntityModel.LOGICAL_NAME, context.MessageName, context.Stage.ToString(), context.PrimaryEntityName));
                        break;
                    case "update":
                        // Updates are handled only at pre-validation; later stages return without
                        // tracing.
                        if (context.Stage != Extensions.PLUGIN_STAGE_PRE_VALIDATION)
                        {
                            return;
                        }
                        if(!user.HasAdminRole())
                        {
                            throw new InvalidPluginExecutionException("Only admins can update a docusign_entity");
                        }
                        // The target holds only the changed attributes; the stored record gives the others.
                        DocuSignEntityModel storedEntityModel = service.GetDocuSignEntityModelById(entity.Id);
                        if (storedEntityModel != null)
                        {
                            // Each sent attribute overwrites the stored value, so the merged model
                            // carries the new values alongside the untouched ones. If no stored
                            // record is found, the model built from the target alone is used.
                            foreach (var attribute in entity.Attributes) storedEntityModel.UnderlyingEntity[attribute.Key] = attribute.Value;
                            entityModel = storedEntityModel;
                        }

                        // A name is required after merging, because it is the fallback for an
                        // empty EntityLogicalName.
                        if(entityModel.Name.IsNullOrEmpty())
                        {
                            throw new InvalidPluginExecutionException("Cannot update docusign_entity without a name");
                        }
                        if (entityModel.EntityLogicalName.IsNullOrEmpty()) {
                            entityModel.EntityLogicalName = entityModel.Name;
                        }
                        // The merged model is compared against the stored record inside
                        // UpdateDocuSignEntity.
                        UpdateDocuSignEntity(service, trace, entityModel);
                        break;
                    default:
                        trace.Trace(string.Format("{0} Execute- {1} stage: '{2}' primaryEntity: '{3}'", DocuSignEntityModel.LOGICAL_NAME, context.MessageName, context.Stage.ToString(), context.PrimaryEntityName));
                        break;
                }
            }
            else if (context.InputParameters.Contains("Target") &&
                context.InputParameters["Target"] is EntityReference)
            {
                EntityReference entityReference = (EntityReference)context.InputParameters["Target"];
                switch (context.MessageName.ToLower())
                {
                    case "delete":
                        // Delete works only at pre-validation, while the record can still be read;
                        // the stored model supplies the logical name whose relationship is
                        // removed.
                        if(context.IsExecutingInPreValidationStage())
                        {
                            DocuSignEntityModel entityModel = service.GetDocuSignEntityModelById(entityReference.Id);
                            if (entityModel == null)
                            {
                                throw new InvalidPluginExecutionException("Failed to restore docusign_entity with logical name " + (entityReference.LogicalName ?? "unknown logical name") + " and id " + entityReference.Id.ToString());
                            }
                            // A throw from here blocks the docusign_entity delete.
                            DeleteDocuSignStatusRelationships(service, trace, entityModel);
                        }
                        break;
                    default:
                        // do nothing in this version
                        break;
                }
            }
        }
        /// <summary>
        /// Reads the stored record again and compares its feature flags with those of the merged
        /// model. The menu changes only on a crossing: some enabled to none hides it, and none to
        /// some shows it. An update that keeps at least one feature on, or keeps all of them off,
        /// leaves the relationship metadata untouched. Example: stored with one feature on, merged
        /// with all off, gives a hidden menu.
        /// </summary>
        protected void UpdateDocuSignEntity(IOrganizationService service, ITracingService tracingService, DocuSignEntityModel updatedDocusignEntity)
        {
            if (service == null)
            {
                throw new InvalidPluginExecutionException("Cannot update docusign entity without an organization service");
            }
            if (updatedDocusignEntity == null)
            {
                throw new InvalidPluginExecutionException("Cannot update docusign entity without logical name = 'docusign_entity'");
            }

            // The id is needed to fetch the stored copy used as the old side of the comparison.
            if(updatedDocusignEntity.Id == Guid.Empty)
            {
                throw new InvalidPluginExecutionException("Cannot update a docusign entity without a valid id");
            }

            DocuSignEntityModel oldDocuSignEntity = service.GetDocuSignEntityModelById(updatedDocusignEntity.Id);
            // An id mismatch is treated the same as a missing record.
            if (oldDocuSignEntity == null || oldDocuSignEntity.Id != updatedDocusignEntity.Id)
            {
                throw new InvalidPluginExecutionException("Failed to restore docusign entity with id " + updatedDocusignEntity.Id.ToString());
            }

            if(AllFeaturesWereDisabledBetween(oldDocuSignEntity, updatedDocusignEntity))
            {
                ToggleDocuSignStatusMenuButton(service, updatedDocusignEntity, false);
            }
            else if(AtLeastOneFeatureHasBeenReEnabledBetween(oldDocuSignEntity, updatedDocusignEntity))
            {
                // if at least one feature has been re-enabled
                ToggleDocuSignStatusMenuButton(service, updatedDocusignEntity, true);
            }

        }
        /// <summary>
        /// Finds the one-to-many relationship from the record's EntityLogicalName to
        /// docusign_status by its built schema name and switches its associated menu: bOn shows the
        /// menu with its label, and false hides it. Each missing piece along the way (logical name,
        /// schema name, relationship, one-to-many metadata, menu configuration) throws instead of
        /// being skipped. The modified metadata is written back through UpdateRelationship.
        /// </summary>
        protected void ToggleDocuSignStatusMenuButton(IOrganizationService service, DocuSignEntityModel docusignEntity, bool bOn)
        {
            if(service == null)
            {
                throw new InvalidPluginExecutionException("Cannot toggle docusign status menu without an organization service");
            }
            if(docusignEntity == null || docusignEntity.Id == Guid.Empty)
            {
                throw new InvalidPluginExecutionException("Cannot toggle docusign status menu without a valid docusign entity");
            }

            if (docusignEntity.EntityLogicalName.IsNullOrEmpty())
            {
                throw new InvalidPluginExecutionException("Failed to retrieve entity logical name from docusign-entity - cannot toggle docusign status menu");
            }

            // This is the same name-building call as in DeleteDocuSignStatusRelationships, so
            // toggle and delete look up the same schema name.
            string relationshipSchemaName = Utilities.BuildSchemaName("docusign", docusignEntity.EntityLogicalName, "docusign_status");
            if(relationshipSchemaName.IsNullOrEmpty())
            {
                throw new InvalidPluginExecutionException("Failed to retrieve relationships schema name while toggling docusign status menu");
            }
            RelationshipMetadataBase relationshipMetadata = null;
            if(!service.RelationshipExists(relationshipSchemaName, out relationshipMetadata))
            {
                throw new InvalidPluginExecutionException("Failed to retrieve relationship metadata between " + docusignEntity.EntityLogicalName + " and DocuSign Transaction");
            }
            OneToManyRelationshipMetadata oneToManyRelationshipMetadata = relationshipMetadata as OneToManyRelationshipMetadata;
            if (oneToManyRelationshipMetadata == null)
            {
                throw new InvalidPluginExecutionException("Expected relationship metadata between " + docusignEntity.EntityLogicalName + " and DocuSign Transaction to be one-to-many");
            }
            if(oneToManyRelationshipMetadata.AssociatedMenuConfiguration == null)
            {
                throw new InvalidPluginExecutionException("Failed to retrieve associated menu configuration data for relationship between " + docusignEntity.EntityLogicalName + " and DocuSign Transaction");
            }

            if(bOn)
            {
                oneToManyRelationshipMetadata.AssociatedMenuConfiguration.Behavior = AssociatedMenuBehavior.UseLabel;
            }
            else
            {
                oneToManyRelationshipMetadata.AssociatedMenuConfiguration.Behavior = AssociatedMenuBehavior.DoNotDisplay;
            }
            service.UpdateRelationship(oneToManyRelationshipMetadata);
        }
        /// <summary>
        /// True only when the stored record had all features off and the merged model has at least
        /// one on; both models need a non-empty id.
        /// </summary>
        protected bool AtLeastOneFeatureHasBeenReEnabledBetween(DocuSignEntityModel oldDocusignEntity, DocuSignEntityModel newDocusignEntity)
        {
            if (oldDocusignEntity == null || oldDocusignEntity.Id == Guid.Empty)
            {
                throw new InvalidPluginExecutionException("Cannot determine feature update status without a valid 'old' docusign entity");
            }
            if (newDocusignEntity == null || newDocusignEntity.Id == Guid.Empty)
            {
                throw new InvalidPluginExecutionException("Cannot determine feature update status without a valid 'new' docusign entity");
            }

            return oldDocusignEntity.AllDocuSignFeaturesAreDisabled() && newDocusignEntity.AtLeastOneDocuSignFeatureIsEnabled();
        }
        /// <summary>
        /// The reverse crossing: true only when the stored record had a feature on and the merged
        /// model has all of them off.
        /// </summary>
        protected bool AllFeaturesWereDisabledBetween(DocuSignEntityModel oldDocusignEntity, DocuSignEntityModel newDocusignEntity)
        {
            if (oldDocusignEntity == null || oldDocusignEntity.Id == Guid.Empty)
            {
                throw new InvalidPluginExecutionException("Cannot determine feature update status without a valid 'old' docusign entity");
            }
            if (newDocusignEntity == null || newDocusignEntity.Id == Guid.Empty)
            {
                throw new InvalidPluginExecutionException("Cannot determine feature update status without a valid 'new' docusign entity");
            }

            return oldDocusignEntity.AtLeastOneDocuSignFeatureIsEnabled() && newDocusignEntity.AllDocuSignFeaturesAreDisabled();
        }

        /// <summary>
        /// Builds one page of candidates, one entry per qualifying many-to-one relationship of
        /// annotation, in the order RelationshipComparerByReferencedEntity sorts them. An entity
        /// that already has a docusign_entity row is returned from that row; otherwise it gets a
        /// placeholder with both flags false. An optional search term narrows the list by logical
        /// name.
        /// </summary>
        public static List<DocuSignEntityForJson> GetPagedAlphabetizedDocuSignEntities(IOrganizationService service, int page, int pageSize, string strSearchFilter = null)
        {
            if(service == null)
            {
                throw new InvalidPluginExecutionException("Cannot get paged docusign entities without an organization service");
            }
            int iFirstPage = 1;
            int iMaxPageSize = 20;

            List<DocuSignEntityForJson> result = new List<DocuSignEntityForJson>();


            // Example: page 0 with pageSize 50 becomes page 1 with pageSize 20, and a pageSize of
            // 0 also becomes 20.
            page = page < iFirstPage ? iFirstPage : page;
            pageSize = pageSize < 1 ? iMaxPageSize : pageSize;
            pageSize = pageSize > iMaxPageSize ? iMaxPageSize : pageSize;

            // No filter is applied, so every docusign_entity row is read, limited to these six
            // columns.
            QueryExpression externalQuery = new QueryExpression
            {
                // logical name of the entity
                EntityName = "docusign_entity",
                // define the columns to retrieve
                ColumnSet = new ColumnSet(
                    "docusign_entityid",
                    "docusign_name",
                    "docusign_entitylogicalname",
                    "docusign_entitydisplayname",
                    "docusign_getsignaturesenabled",
                    "docusign_signingenabled"
                )
            };

            var externalEntityCollection = service.RetrieveMultiple(externalQuery);
            Dictionary<string, Entity> retrievedDocuSignEntities = new Dictionary<string, Entity>();
            if( externalEntityCollection!= null && externalEntityCollection.Entities != null && externalEntityCollection.Entities.Count > 0)
            {
                foreach(var entity in externalEntityCollection.Entities)
                {
                    string sLogicalName = null;
                    // Rows without a logical name are skipped; when two rows share one, the first
                    // row returned is kept.
                    if (entity.TryGetValue("docusign_entitylogicalname", out sLogicalName) && !sLogicalName.IsNullOrEmpty() && !retrievedDocuSignEntities.ContainsKey(sLogicalName))
                    {
                        retrievedDocuSignEntities[sLogicalName] = entity;
                    }
                }
            }


            // create retrieve entity request for annotation 
            RetrieveEntityRequest entityQueryRequest = new RetrieveEntityRequest()
            {
                LogicalName = "annotation",
                EntityFilters = EntityFilters.Relationships
            };

            // execute the request
            RetrieveEntityResponse entityResponse = (RetrieveEntityResponse)service.Execute(entityQueryRequest);

            if (entityResponse == null)
            {
                throw new InvalidPluginExecutionException("Failed to retrieve a response while querying for annotation relationships");
            }
            if (entityResponse.EntityMetadata == null || entityResponse.EntityMetadata.ManyToOneRelationships == null)
            {
                throw new InvalidPluginExecutionException("Failed to retrieve relationship info for annotation");
            }


            // Annotation's many-to-one relationships point at the entities that annotation records
            // can attach to, and ReferencedEntity names each one.
            OneToManyRelationshipMetadata[] relationshipMetadata = entityResponse.EntityMetadata.ManyToOneRelationships;
            // Sorting fixes the order that pages are cut from, so the same page number yields the
            // same slice while the metadata stays unchanged.
            Array.Sort(relationshipMetadata, new RelationshipComparerByReferencedEntity());
            int iCount = 0;
            // Wrapping the escaped term in .* gives a case-insensitive substring match on the
            // logical name: 'ACC' matches 'account'.
            Regex searchFilterMatcher = strSearchFilter.IsNullOrEmpty() ? null : new Regex(".*" + Regex.Escape(strSearchFilter) + ".*", RegexOptions.IgnoreCase);
            // Pages are not skipped by offset, because filtering decides which relationships
            // count. Each earlier page is instead filled and discarded in turn, iCount carries the
            // scan position between passes, and only the last pass's list is returned. Example:
            // page 3 with pageSize 20 returns the 41st to 60th qualifying entries. Past the end,
            // the last pass clears the list and returns it empty.
            for (int i = 0; i < page; i++)
            {
                if (result.Count > 0)
                {
                    result.Clear();
                }
                // j and iCount advance together, so when the page fills, iCount already points
                // past the item that filled it and the next pass starts at the following
                // relationship.
                for (int j = iCount; j < relationshipMetadata.Length && result.Count < pageSize; j++, iCount++)
                {
                    var rel = relationshipMetadata[j];
                    // Skipped: relationships with no referenced entity or schema name, schema
                    // names starting with lk_ or msdyn, and entities that
                    // EligibleCreateOneToManyRelationship rejects for docusign_status. The
                    // eligibility call goes to the service, and short-circuiting runs it only
                    // after the string tests pass.
                    if (
                        rel.ReferencedEntity.IsNullOrEmpty() || 
                        rel.SchemaName.IsNullOrEmpty() || 
                        rel.SchemaName.StartsWith("lk_") || 
                        rel.SchemaName.StartsWith("msdyn") || 
                        !service.EligibleCreateOneToManyRelationship(rel.ReferencedEntity, DocuSignStatusModel.LOGICAL_NAME)
                    )
                    {
                        continue;
                    }

                    if(searchFilterMatcher == null || searchFilterMatcher.IsMatch(rel.ReferencedEntity))
                    {
                        // A stored row is reused, with its display name replaced by the logical
                        // name on the retrieved entity in memory.
                        if(retrievedDocuSignEntities.ContainsKey(rel.ReferencedEntity))
                        {
                            Entity entity = retrievedDocuSignEntities[rel.ReferencedEntity];
                            entity.Attributes["docusign_entitydisplayname"] = rel.ReferencedEntity;
                            result.Add(DocuSignEntityForJson.From(entity)); 
                        }
                        else
                        {

                            // The placeholder uses the logical name as display name, logical name
                            // and name, with both feature flags off.
                            result.Add(new DocuSignEntityForJson
                            {
                                docusign_entitydisplayname = rel.ReferencedEntity,
                                docusign_EntityLogicalName = rel.ReferencedEntity,
                                docusign_name = rel.ReferencedEntity,
                                docusign_getsignaturesenabled = false,
                                docusign_signingenabled = false
                            });
                        }
                    
                    }
                }

            }


            return result;

        }

        /// <summary>
        /// Removes the one-to-many relationship between the record's entity and docusign_status. A
        /// missing relationship or a failed delete throws, and the platform error's message is kept
        /// in the new exception's text.
        /// </summary>
        protected void DeleteDocuSignStatusRelationships(IOrganizationService service, ITracingService trace, DocuSignEntityModel docusignEntity)
        {
            if (service == null)
            {
                throw new InvalidPluginExecutionException("Cannot delete DocuSign entity relationships without an organization service");
            }
            if (trace == null)
            {
                throw new InvalidPluginExecutionException("Cannot delete DocuSign entity relationships without a tracing service");
            }
            if (docusignEntity == null)
            {
                throw new InvalidPluginExecutionException("Cannot delete DocuSign entity relationships without a DocuSign entity instance");
            }
            if(docusignEntity.EntityLogicalName.IsNullOrEmpty())
            {
                throw new InvalidPluginExecutionException("Cannot delete DocuSign entity relationships without an associated entity logical name");
            }
            string schemaname = Utilities.BuildSchemaName("docusign", docusignEntity.EntityLogicalName, "docusign_status");
            if(schemaname.IsNullOrEmpty())
            {
                throw new InvalidPluginExecutionException("Failed to build a relationship schema name while attempting to delete docusign entity relationships for " + docusignEntity.EntityLogicalName);
            }

            RelationshipMetadataBase relationshipMetadata = null;
            // A true result that comes with null metadata also counts as missing.
            if(!service.RelationshipExists(schemaname, out relationshipMetadata) || relationshipMetadata == null)
            {
                throw new InvalidPluginExecutionException("Could not find relationship with schema name '" + schemaname + "' - it's possible this relationship was manually deleted or modified - docusign_entity deletion cannot proceed");
            }

            try
            {
                service.DeleteOneToManyRelationship(schemaname);
            }
            catch(Exception ex)
            {
                throw new InvalidPluginExecutionException("Failed to delete relationship with logical name '" + schemaname + "' with the following error: " + ex.Message);
            }
        }
        /// <summary>
        /// Creates the relationship from the entity named by Name to docusign_status, refusing a
        /// blank name or a name that already has a docusign_entity record. The menu starts hidden
        /// when the new record has all features off, and is shown with its label otherwise. An
        /// empty Guid from RelateEntitiesOneToMany is taken as failure.
        /// </summary>
        public static void CreateDocuSignEntityRelationships(IOrganizationService service, DocuSignEntityModel newDocuSignEntity, ITracingService tracingService)
        {
            if (newDocuSignEntity == null)
            {
                throw new InvalidPluginExecutionException("Cannot create relationships for null docusign_entity model");
            }
            // Name is used here; on create, Execute has already copied the lowercased Name into
            // EntityLogicalName, so both hold the same value.
            string entityLogicalName = newDocuSignEntity.Name;
            if (string.IsNullOrWhiteSpace(entityLogicalName))
            {
                throw new InvalidPluginExecutionException("Cannot create DocuSign Entities without an Entity Logical Name");
            }
            if (service.DocuSignEntityAlreadyExistsFor(entityLogicalName, out Entity existingEntity))
            {
                throw new InvalidPluginExecutionException("DocuSign Entity for " + entityLogicalName + " already exists");
            }

            // disable the docusign status menu if we don't have any functionality to leverage it
            AssociatedMenuBehavior associatedMenuBehavior = newDocuSignEntity.AllDocuSignFeaturesAreDisabled() ? AssociatedMenuBehavior.DoNotDisplay : AssociatedMenuBehavior.UseLabel;
            if (service.RelateEntitiesOneToMany(entityLogicalName, DocuSignStatusModel.LOGICAL_NAME, "docusign", "DocuSign Transactions", associatedMenuBehavior) == Guid.Empty)
            {
                throw new InvalidPluginExecutionException("Failed to relate entity " + entityLogicalName + " to " + DocuSignStatusModel.LOGICAL_NAME);
            }
        }

    }
}
