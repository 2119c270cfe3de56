using DocuSign.EntityModels;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;

namespace DocuSign
{
    /// <summary>
    /// This static class contains all purpose extensions for the plugins/actions
    /// </summary>
    public static class Extensions
    {
        public static readonly string SIGNED_DOCUMENT_SUFFIX = "_signed";


        #region Retrievals/Queries

        #region RetrieveCRMEntityReference
        /// <summary>
        /// Inflates a passed entity reference with all attributes. 
        /// CRM Plugins only receive the base required attributes for entity references when 
        /// an execution context is initialized (i.e. logical name and ID).
        /// </summary>
        /// <param name="service">An organizational service</param>
        /// <param name="entityRef">A Microsoft Dynamics CRM EntityReference object with a valid logical name and id</param>
        /// <param name="searchAttribute">Just a schema name of an attribute that would be a member of the passed entity reference.</param>
        /// <returns>An EntityReference object inflated with all attributes</returns>
        public static EntityReference RetrieveCRMEntityReference(this IOrganizationService service, EntityReference entityRef, string searchAttribute)
        {
            if (entityRef == null || entityRef.LogicalName.IsNullOrEmpty() || entityRef.Id == System.Guid.Empty)
                throw new InvalidPluginExecutionException("Cannot inflate entity references without a valid logical name and id");

            if (searchAttribute.IsNullOrEmpty())
                throw new InvalidPluginExecutionException("Cannot inflate entity references without a search attribute");

            // All columns are fetched even though only searchAttribute is read.
            Entity tempEntity = service.Retrieve(entityRef.LogicalName, entityRef.Id, new ColumnSet(true));

            // An empty attribute collection is treated the same as no record.
            if (tempEntity == null || tempEntity.Attributes.IsNullOrEmpty())
                return null;

            // Returns the attribute only when it holds an EntityReference. A missing attribute or
            // another type yields null.
            if (tempEntity != null && tempEntity.Contains(searchAttribute) && tempEntity.Attributes[searchAttribute] is EntityReference)
                return tempEntity.Attributes[searchAttribute] as EntityReference;

            return null;
        }
        #endregion



        #region RetrieveParentContactFor
        /// <summary>
        /// Attempts to retrieve a parent contact entity based on the passed parent entity reference
        /// </summary>
        /// <param name="service">The CRM organization service</param>
        /// <param name="parentEntityRef">An entity reference to some parent object</param>
        /// <returns>An valid CRM Entity object which is of type Contact (if one is found)</returns>
        public static Entity RetrieveParentContactFor(this IOrganizationService service, EntityReference parentEntityRef)
        {
            Entity contact = null;
            EntityReference contactRef = null;

            switch (parentEntityRef.LogicalName)
            {
                case "account":
                    {
                        contactRef = RetrieveCRMEntityReference(service, parentEntityRef, "primarycontactid");
                        if (contactRef != null) contact = service.Retrieve(contactRef.LogicalName, contactRef.Id, new ColumnSet(true));

                        break;
                    }
                case "contact":
                    {
                        contact = service.Retrieve(parentEntityRef.LogicalName, parentEntityRef.Id, new ColumnSet(true));
                        break;
                    }
                case "opportunity":
                    {
                        contactRef = RetrieveCRMEntityReference(service, parentEntityRef, "parentcontactid");
                        if (contactRef != null) contact = service.Retrieve(contactRef.LogicalName, contactRef.Id, new ColumnSet(true));

                        break;
                    }
                case "quote":
                    {
                        EntityReference customerRef = RetrieveCRMEntityReference(service, parentEntityRef, "customerid");

                        // The quote customer can be an account or a contact. Any other type yields
                        // no contact.
                        if (customerRef != null && (customerRef.LogicalName == "account" || customerRef.LogicalName == "contact"))
                        {
                            Entity parentCustomer = service.Retrieve(customerRef.LogicalName, customerRef.Id, new ColumnSet(true));
                            if (parentCustomer != null && parentCustomer.LogicalName == "contact")
                            {
                                contact = parentCustomer;
                            }
                            else if (parentCustomer != null && parentCustomer.LogicalName == "account")
                            {
                                // The primary contact is read from the account that was already
                                // retrieved, avoiding a second retrieve of the same account.
                                contactRef = parentCustomer.GetAttributeValue<EntityReference>("primarycontactid");
                                if (contactRef != null)
                                    contact = service.Retrieve(contactRef.LogicalName, contactRef.Id, new ColumnSet(true));
                            }
                        }
                        break;
                    }
            }

            // A retrieved contact with an empty Id is treated as not found. A parent type outside
            // the four handled cases also ends here and returns null.
            return (contact != null && contact.Id != System.Guid.Empty) ? contact : null;
        }
        #endregion

        #region QueryEntityAnnotations
        public static EntityCollection GetEntityAnnotationsWithAttachments(this IOrganizationService service, EntityReference entityRef)
        {
            string strEntityName = entityRef.LogicalName;
            string objectId = entityRef.Id.ToString();
            QueryExpression annotations = new QueryExpression();
            annotations.EntityName = "annotation";
            annotations.ColumnSet = new ColumnSet(true);
            annotations.Criteria.AddCondition(new ConditionExpression("objectid", ConditionOperator.Equal, objectId));
            // The NotNull condition on documentbody keeps notes without an attached file out of
            // the results.
            annotations.Criteria.AddCondition(new ConditionExpression("documentbody", ConditionOperator.NotNull));
            EntityCollection results = service.RetrieveMultiple(annotations);

            // No match returns null, not an empty collection.
            if (results == null || results.Entities == null || results.Entities.Count <= 0)
                return null;

            return results;

        }
        #endregion


        #region DeleteOneToManyRelationship
        /// <summary>
        /// Deletes a 1 to many relationship between the referenced entity and the referencing entity via the passed schema name
        /// </summary>
        /// <param name="service">an organization service</param>
        /// <param name="schemaName">A formatted schema name. Used for deleting a relationship</param>
        public static void DeleteOneToManyRelationship(this IOrganizationService service, string schemaName)
        {
            if (string.IsNullOrEmpty(schemaName))
                throw new InvalidPluginExecutionException("Cannot delete one to many relatinoships without a schema name");

            DeleteRelationshipRequest deleteRequest = new DeleteRelationshipRequest
            {
                Name = schemaName
            };

            // The schema name must exactly match an existing relationship; this method adds no
            // lookup or existence check of its own.
            service.Execute(deleteRequest);
        }
        #endregion

        #region EligibleCreateOneToManyRelationship
        /// <summary>
        /// Checks to see if it is possible to effectively create a one to many relationship between 
        /// the passed referenced entity and referencing entity.
        /// </summary>
        /// <param name="service">An organization service. Will be used to execute the should-be requests</param>
        /// <param name="referencedEntityLogicalName">The referenced entity's logical name.</param>
        /// <param name="referencingEntityLogicalName">The referencing entity's logical name.</param>
        /// <returns>Whether or not it is possible to create a 1 to many relationship between these two entities</returns>
        public static bool EligibleCreateOneToManyRelationship(this IOrganizationService service, string referencedEntityLogicalName, string referencingEntityLogicalName)
        {
            bool bFlagForReferencedEntity = false;
            bool bFlagForReferencingEntity = false;

            CanBeReferencedRequest referencedRequest = new CanBeReferencedRequest();
            referencedRequest.EntityName = referencedEntityLogicalName;
            CanBeReferencedResponse referencedResponse;
            try
            {
                referencedResponse = (CanBeReferencedResponse)service.Execute(referencedRequest);
                bFlagForReferencedEntity = referencedResponse.CanBeReferenced;
            }
            catch (Exception)
            {
                // Any failure of the metadata request is reported as "not eligible" rather than
                // thrown.
                return false;
            }

            CanBeReferencingRequest referencingRequest = new CanBeReferencingRequest();
            referencingRequest.EntityName = referencingEntityLogicalName;
            CanBeReferencingResponse referencingResponse;
            try
            {
                referencingResponse = (CanBeReferencingResponse)service.Execute(referencingRequest);
                bFlagForReferencingEntity = referencingResponse.CanBeReferencing;
            }
            catch (Exception)
            {
                // Same rule for the referencing side; the second request only runs when the first
                // one did not throw.
                return false;
            }

            // True only when both entities pass their checks.
            return (bFlagForReferencedEntity) ? (bFlagForReferencingEntity) : false;
        }
        #endregion

        #region RelateEntitiesOneToMany
        /// <summary>
        /// Relates two entities that wish to have a 1 to many relationship
        /// </summary>
        /// <param name="service">An organization service</param>
        /// <param name="referencedEntity">The referenced entity's logical name (Not MetadataId) aka, account</param>
        /// <param name="referencingEntity">The referencing entity's logical name (Not MetadataId) aka, cr123_myentity</param>
        /// <param name="strEntityPrefix">The plugin's assigned entity prefix (used in schema naming conventions)</param>
        /// <param name="menuBehaviorForRelationship">Typically u would want the AssociatedMenuBehavior.UseLabel. This just configures how the relationship appears on the referenced entity's nav bar. But this is assigned by default.</param>
        /// <param name="strOptionalMenuDisplay">Optionally configure how the optional menu relationship will be named. By default it will just 
        /// create a literally named relationship based on the referenced entity's name, aka "account".</param>
        /// <returns>The Guid of the newly created relationship.</returns>
        public static Guid RelateEntitiesOneToMany(this IOrganizationService service, string referencedEntity, string referencingEntity, string strEntityPrefix, string strOptionalMenuDisplay = null, AssociatedMenuBehavior menuBehaviorForRelationship = AssociatedMenuBehavior.UseLabel)
        {
            if (string.IsNullOrEmpty(referencedEntity))
                throw new InvalidPluginExecutionException("Cannot create one to many relationships without a referenced entity name");

            if (string.IsNullOrEmpty(referencingEntity))
                throw new InvalidPluginExecutionException("Cannot create one to many relationships without a referencing entity name");

            if (string.IsNullOrEmpty(strEntityPrefix))
                throw new InvalidPluginExecutionException("Cannot create one to many relationships without an entity prefix");

            // Both names are lowercased before the eligibility checks and before the schema and
            // lookup names are built, so those names always use the lowercased form.
            referencedEntity = referencedEntity.ToLower();
            referencingEntity = referencingEntity.ToLower();

            // Eligibility is checked before the create request. An exception from either metadata
            // check counts as not eligible, so the method throws here instead of failing inside
            // Execute.
            if (!EligibleCreateOneToManyRelationship(service, referencedEntity, referencingEntity))
                throw new InvalidPluginExecutionException(referencedEntity + " and/or " + referencingEntity + " are not eligible for one-to-many relationships");

            string schema_name = Utilities.BuildSchemaName(strEntityPrefix, referencedEntity, referencingEntity);

            // Create a 1:N relationship on the single line items entity
            var req = new CreateOneToManyRequest
            {
                OneToManyRelationship = new OneToManyRelationshipMetadata
                {
                    ReferencedEntity = referencedEntity,
                    ReferencingEntity = referencingEntity,
                    SchemaName = schema_name,
                    AssociatedMenuConfiguration = new AssociatedMenuConfiguration
                    {
                        Behavior = menuBehaviorForRelationship,
                        Group = AssociatedMenuGroup.Details,
                        Label = (IsNullOrEmpty(strOptionalMenuDisplay)) ? new Label(referencedEntity, 1033) : new Label(strOptionalMenuDisplay, 1033)
                    },
                    CascadeConfiguration = new CascadeConfiguration
                    {
                        Assign = CascadeType.NoCascade,
                        Delete = CascadeType.RemoveLink,
                        Merge = CascadeType.NoCascade,
                        Reparent = CascadeType.NoCascade,
                        Share = CascadeType.NoCascade,
                        Unshare = CascadeType.NoCascade
                    }
                },
                Lookup = new LookupAttributeMetadata
                {
                    SchemaName = Utilities.BuildLookUpSchemaName(strEntityPrefix, referencedEntity),
                    DisplayName = new Label($"{referencedEntity} Lookup", 1033),
                    RequiredLevel =
                    new AttributeRequiredLevelManagedProperty(AttributeRequiredLevel.None),
                    Description = new Label($"{referencedEntity} Lookup", 1033)
                }
            };

            var resp = (CreateOneToManyResponse)service.Execute(req);

            return resp.RelationshipId;
        }
        #endregion


        #region AsynchronouslyBulkDeleteAll
        /// <summary>
        /// This method will bulk delete all of the data associated with the passed entity logical name. This process will be performed in the background,
        /// and might take some time if the data associated the the passed logical name is of any significance.
        /// 
        /// The job that gets submitted to the MS bulk delete process is formatted in 'DocuSign Bulk Delete All <**logical_name**>'.
        /// This job can be viewed in CRMs system job interface (via the web app). Just check periodically to view its status.
        /// </summary>
        /// <param name="service"></param>
        /// <param name="strEntityLogicalNameToBulkDelete"></param>
        public static void AsynchronouslyBulkDeleteAll(this IOrganizationService service, string strEntityLogicalNameToBulkDelete)
        {
            // An empty name returns silently and schedules nothing.
            if (strEntityLogicalNameToBulkDelete.IsNullOrEmpty())
                return;

            // The query has no criteria, so the job targets every record of the entity.
            QueryExpression query = new QueryExpression
            {
                EntityName = strEntityLogicalNameToBulkDelete.ToLower(),
                Distinct = false
            };

            BulkDeleteRequest bulkDelRequest = new BulkDeleteRequest
            {
                JobName = $"DocuSign Bulk Delete All {strEntityLogicalNameToBulkDelete}",
                QuerySet = new QueryExpression[] { query },
                StartDateTime = DateTime.UtcNow.AddSeconds(5),
                SendEmailNotification = false,
                ToRecipients = new Guid[0],
                CCRecipients = new Guid[0],
                RecurrencePattern = string.Empty
            };

            service.Execute(bulkDelRequest);
        }
        #endregion

        #region GetUserByID
        /// <summary>
        /// Returns a CRM-Compattable user entity (as a UserModel) via a passed CRM guid
        /// </summary>
        /// <param name="service">An organization service</param>
        /// <param name="userId">The CRM User's Guid</param>
        /// <param name="bWithRoles">Whether or not the user's roles are loaded as well</param>
        /// <returns></returns>
        public static UserModel GetUserById(this IOrganizationService service, System.Guid userId, bool bWithRoles = false)
        {
            Entity userEntity = null;

            try
            {
                userEntity = service.Retrieve(UserModel.LOGICAL_NAME, userId, new ColumnSet(true));
            }
            catch (Exception) { }

            // Any retrieve failure is swallowed, so null covers both a missing user and a service
            // error.
            if (userEntity == null) return null;

            UserModel crmUser = new UserModel(userEntity);

            if (bWithRoles)
                crmUser.Roles = GetRolesFor(service, crmUser.Id);

            return crmUser;
        }
        #endregion

        #region GetDocuSignEntityModelById
        /// <summary>
        /// Returns a CRM-Compattable DocuSignEntityModel entity (as a DocuSignEntityModel) via a passed CRM guid
        /// </summary>
        /// <param name="service">An organization service</param>
        /// <param name="id">The DocuSignEntityModel Guid</param>
        /// <returns></returns>
        public static DocuSignEntityModel GetDocuSignEntityModelById(this IOrganizationService service, System.Guid id)
        {
            Entity docuSignEntityModelEntity = null;

            try
            {
                docuSignEntityModelEntity = service.Retrieve(DocuSignEntityModel.LOGICAL_NAME, id, new ColumnSet(true));
            }
            catch (Exception) { }

            // As with users, an error and a missing record both return null.
            if (docuSignEntityModelEntity == null) return null;

            return new DocuSignEntityModel(docuSignEntityModelEntity);
        }
        #endregion

        #region Privilege/Role Acquisition
        /// <summary>
        /// Returns all DocuSign privileges for a passed CRM user guid, or for a passed role guid
        /// </summary>
        /// <param name="service">an organization service</param>
        /// <param name="userId">the crm user's guid, or the role's guid when bIsRoleId is set</param>
        /// <param name="bIsRoleId">whether userId is a role's guid</param>
        /// <returns></returns>
        public static List<PrivilegeModel> GetDocuSignPrivilegesFor(this IOrganizationService service, System.Guid userId, bool bIsRoleId = false)
        {
            string[] docuSignPrivArray = new string[]
            {
                "prvAppenddocusign_accountconfiguration",
                "prvAppenddocusign_request",
                "prvAppenddocusign_status",
                "prvAppenddocusign_user",
                "prvAppendTodocusign_accountconfiguration",
                "prvAppendTodocusign_request",
                "prvAppendTodocusign_status",
                "prvAppendTodocusign_user",
                "prvCreatedocusign_accountconfiguration",
                "prvCreatedocusign_request",
                "prvCreatedocusign_status",
                "prvCreatedocusign_user",
                "prvCreateSharePointData",
                "prvDeletedocusign_accountconfiguration",
                "prvDeletedocusign_request",
                "prvDeletedocusign_status",
                "prvDeletedocusign_user",
                "prvReaddocusign_accountconfiguration",
                "prvReaddocusign_Entity",
                "prvReaddocusign_request",
                "prvReaddocusign_status",
                "prvReaddocusign_user",
                "prvWritedocusign_accountconfiguration",
                "prvWritedocusign_request",
                "prvWritedocusign_status",
                "prvWritedocusign_user",
                "prvCreateSolution",
                "prvReadSolution",
                "prvWriteSolution",
                "prvDeleteSolution",
                "prvAppendSolution",
                "prvAppendToSolution",
            };

            FilterExpression docuSignPrivilegesFilter = new FilterExpression();
            docuSignPrivilegesFilter.Conditions.Add(new ConditionExpression("name", ConditionOperator.In, docuSignPrivArray));

            QueryExpression privilegesQuery = new QueryExpression
            {
                EntityName = PrivilegeModel.LOGICAL_NAME,
                ColumnSet = new ColumnSet(true),
                LinkEntities =
                {
                    // PRIVILEGE to ROLEPRIVILEGES
                    new LinkEntity
                    {
                        LinkFromEntityName = PrivilegeModel.LOGICAL_NAME,
                        LinkFromAttributeName = "privilegeid",
                        LinkToEntityName = "roleprivileges",
                        LinkToAttributeName = "privilegeid",

                        // ROLEPRIVILEGES to SYSTEMUSERROLES
                        LinkEntities =
                        {
                            new LinkEntity
                            {
                                LinkFromEntityName = "roleprivileges",
                                LinkFromAttributeName = "roleid",
                                LinkToEntityName = "systemuserroles",
                                LinkToAttributeName = "roleid",
                                LinkCriteria =
                                {
                                    // Only the roles of the passed systemuserid, or only the passed role
                                    Conditions =
                                    {
                                        new ConditionExpression(bIsRoleId ? "roleid" : "systemuserid", ConditionOperator.Equal, userId)
                                    }
                                }
                            }
                        }
                    }
                }
            };
            privilegesQuery.Criteria.Filters.Add(docuSignPrivilegesFilter);

            EntityCollection response = null;

            try
            {
                response = service.RetrieveMultiple(privilegesQuery);
            }
            catch (Exception) { }

            List<PrivilegeModel> privileges = new List<PrivilegeModel>();
            // A failed query is swallowed and yields an empty list, never null.
            if (response != null && !response.Entities.IsNullOrEmpty())
            {
                foreach (Entity rawPrivEntity in response.Entities)
                {
                    privileges.Add(new PrivilegeModel(rawPrivEntity));
                }
            }
            return privileges;
        }

        /// <summary>
        /// Returns all roles assigned to a passed CRM user guid
        /// </summary>
        /// <param name="service"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public static List<RoleModel> GetRolesFor(this IOrganizationService service, System.Guid userId)
        {
            LinkEntity sysUserRoleLinkToSystemUser = new LinkEntity
            {
                // SYSTEMUSERROLES to SYSTEMUSER
                LinkFromEntityName = "systemuserroles",
                LinkFromAttributeName = "systemuserid",
                LinkToEntityName = "systemuser",
                LinkToAttributeName = "systemuserid",
                LinkCriteria =
                {
                    // Only the passed systemuserid
                    Conditions =
                    {
                        new ConditionExpression("systemuserid", ConditionOperator.Equal, userId)
                    }
                }
            };

            QueryExpression userRolesQuery = new QueryExpression
            {
                EntityName = RoleModel.LOGICAL_NAME,
                ColumnSet = new ColumnSet(true),
                LinkEntities =
                {
                    // ROLE ID to SYSTEMUSERROLES Roleid , i.e: what roles does this user (with the above guid) have?
                    new LinkEntity
                    {
                        LinkFromEntityName = RoleModel.LOGICAL_NAME,
                        LinkFromAttributeName = "roleid",
                        LinkToEntityName = "systemuserroles",
                        LinkToAttributeName = "roleid",
                        LinkEntities =
                        {
                            sysUserRoleLinkToSystemUser
                        }
                    }
                },
                Criteria =
                {
                    // Grab all roles matching the linked query results
                    Conditions =
                        {
                            new ConditionExpression("roleid", ConditionOperator.NotNull)
                        }
                }
            };


            EntityCollection response = null;
            try
            {
                response = service.RetrieveMultiple(userRolesQuery);
            }
            catch (Exception)
            {
            }

            // Unlike the privilege lookup, no roles or a failed query returns null rather than an
            // empty list.
            if (response == null || response.Entities.IsNullOrEmpty()) return null;

            List<RoleModel> rolesList = new List<RoleModel>();

            foreach (Entity rawRoleEntity in response.Entities)
            {
                RoleModel tempRoleModel = new RoleModel(rawRoleEntity);
                // Runs one extra privilege query per role, so cost grows with the number of roles.
                tempRoleModel.Privileges = GetDocuSignPrivilegesFor(service, tempRoleModel.Id, true);
                rolesList.Add(tempRoleModel);
            }

            return rolesList;
        }
        #endregion
        #endregion


        #region C# Null Checking Utility Methods
        /// <summary>
        /// An extension for Microsoft.Xrm.Sdk.DataCollection to check for null or 0 count
        /// No better way to handle this sadly
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="dc"></param>
        /// <returns></returns>
        public static bool IsNullOrEmpty<T>(this DataCollection<T> dc)
        {
            // A null collection counts as empty, so these helpers can be called on values that may
            // not be set.
            return (dc == null || dc.Count <= 0);
        }

        /// <summary>
        /// An extension for Microsoft.Xrm.Sdk.AttributeCollection to check for null or 0 count
        /// No better way to handle this sadly
        /// </summary>
        /// <param name="attributes"></param>
        /// <returns></returns>
        public static bool IsNullOrEmpty(this AttributeCollection attributes)
        {
            return (attributes == null || attributes.Count <= 0);
        }

        /// <summary>
        /// An extension for strings to check for null or 0 length
        /// No better way to handle this sadly
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static bool IsNullOrEmpty(this string str)
        {
            return (str == null || str.Length <= 0);
        }

        /// <summary>
        /// An extension for Msft.Xrm.Sdk.LocalizedLabelCollections to check for null or 0 count
        /// </summary>
        /// <param name="collection"></param>
        /// <returns></returns>
        public static bool IsNullOrEmpty(this LocalizedLabelCollection collection)
        {
            return (collection == null || collection.Count <= 0);
        }

        /// <summary>
        /// An extension for arrays of object (generally used for finding null or zero-length param arrays
        /// </summary>
        /// <param name="array"></param>
        /// <returns></returns>
        public static bool IsNullOrEmpty(this object[] array)
        {
            return (array == null || array.Length <= 0);
        }

        /// <summary>
        /// An extension for Lists of objects to check for null or 0 size
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="list"></param>
        /// <returns></returns>
        public static bool IsNullOrEmpty<T>(this List<T> list)
        {
            return (list == null || list.Count <= 0);
        }
        #endregion


        #region C# General Validation Purpose Methods
        /// <summary>
        /// Does a check on a one to many relationship metadata object to see if it is referencing a passed entity logical name
        /// </summary>
        /// <param name="relationshipMetadata">Metadata for the one to many relationship</param>
        /// <param name="strEntityLogicalName">Entity logical name (aka, cr0b5_mytable)</param>
        /// <returns>A flag indicating whether or not the one to many is referencing the passed logical name</returns>
        public static bool IsReferencedBy(this OneToManyRelationshipMetadata relationshipMetadata, string strEntityLogicalName)
        {
            if (IsNullOrEmpty(strEntityLogicalName)) return false;
            // Only the argument is lowercased; the metadata value is compared as stored. A null
            // ReferencingEntity returns false.
            return (relationshipMetadata.ReferencingEntity != null && relationshipMetadata.ReferencingEntity == strEntityLogicalName.ToLower());
        }

        /// <summary>
        /// Gets the localized label for a referenced Xrm label based on a passed language code.
        /// 
        /// Each Xrm.Label can/might have multiple localized versions of itself, based on language.
        /// What we do here is try and find the correct localized label based on a passed language code.
        /// </summary>
        /// <param name="xrmLabel"></param>
        /// <param name="iLanguageCodeConstant">(1033 is typically the default constant integer for all colloquial english text)</param>
        /// <returns>A string representation for the passed language code if it was found, otherwise null</returns>
        public static string GetLocalizedValueFor(this Label xrmLabel, int iLanguageCodeConstant)
        {
            // A label with no localized entries returns null for every language code.
            if (IsNullOrEmpty(xrmLabel.LocalizedLabels))
                return null;

            foreach (LocalizedLabel label in xrmLabel.LocalizedLabels)
            {
                if (label.LanguageCode == iLanguageCodeConstant)
                {
                    // The first label with a matching language code decides the result. If that
                    // label is empty, null is returned without looking further.
                    return (IsNullOrEmpty(label.Label)) ? null : label.Label;
                }
            }

            return null;
        }
        #endregion


        #region Extensions for IPluginExecutionContext 's stage property

        /// <summary>
        /// Constant value revealing a plugin executing at the VALIDATION stage
        /// </summary>
        public const int PLUGIN_STAGE_PRE_VALIDATION = 10;

        /// <summary>
        /// Constant value revealing a plugin executing at the PRE stage
        /// </summary>
        public const int PLUGIN_STAGE_PRE_OPERATION = 20;

        /// <summary>
        /// Constant value revealing a plugin executing at the MAIN stage
        /// </summary>
        public const int PLUGIN_STAGE_MAIN_OPERATION = 30;

        /// <summary>
        /// Constant value revealing a plugin executing at the POST stage
        /// </summary>
        public const int PLUGIN_STAGE_POST_OPERATION = 40;

        /// <summary>
        /// Checks an IPluginExecutionContext object's Stage property to see if the currently executing
        /// plugin event is in the pre-validation phase.
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static bool IsExecutingInPreValidationStage(this IPluginExecutionContext context)
        {
            return context.Stage == PLUGIN_STAGE_PRE_VALIDATION;
        }

        /// <summary>
        /// Checks an IPluginExecutionContext object's Stage property to see if the currently executing
        /// plugin event is in the pre-operation phase.
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static bool IsExecutingInPreOperationStage(this IPluginExecutionContext context)
        {
            return context.Stage == PLUGIN_STAGE_PRE_OPERATION;
        }

        /// <summary>
        /// Checks an IPluginExecutionContext object's Stage property to see if the currently executing
        /// plugin event is in the post-operation phase.
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static bool IsExecutingInPostOperationStage(this IPluginExecutionContext context)
        {
            return context.Stage == PLUGIN_STAGE_POST_OPERATION;
        }
        #endregion


        #region DocuSign Overhead Related Extensions
        /// <summary>
        /// Retrieves all DocuSign-Configuration entities in the system and returns them 
        /// </summary>
        /// <param name="service"></param>
        /// <returns></returns>
        public static EntityCollection GetAllDocuSignConfigurationEntities(this IOrganizationService service)
        {
            QueryExpression docuSignConfigEntitiesQuery = new QueryExpression
            {
                ColumnSet = new ColumnSet(true),
                EntityName = "docusign_accountconfiguration"
            };

            EntityCollection response = service.RetrieveMultiple(docuSignConfigEntitiesQuery);

            if (response != null && response.Entities != null && response.Entities.Count > 0)
                return response;

            return null;
        }


        /// <summary>
        /// Checks to see if a DocuSignConfigurationEntity already exists in the system.
        /// </summary>
        /// <param name="service"></param>
        /// <param name="resultingValidAccountConfigModel"></param>
        /// <returns></returns>
        public static bool AlreadyHasValidDocuSignConfigurationEntity(this IOrganizationService service, out DocuSignAccountConfigModel resultingValidAccountConfigModel)
        {
            resultingValidAccountConfigModel = null;

            Entity rawAccountEntity = null;
            EntityCollection accountEntities = GetAllDocuSignConfigurationEntities(service);
            // Exactly one configuration record is required. Zero records or several records both
            // return false.
            if (accountEntities == null || accountEntities.Entities == null || accountEntities.Entities.Count != 1)
                return false;

            rawAccountEntity = accountEntities.Entities[0];

            resultingValidAccountConfigModel = new DocuSignAccountConfigModel(rawAccountEntity);

            if (resultingValidAccountConfigModel.IsValid())
                return true;

            // The out value is cleared when the single record fails IsValid, so a false result
            // always comes with a null model.
            resultingValidAccountConfigModel = null;
            return false;
        }

        #region Try-Get Methods
        /// <summary>
        /// A redeclaration of the helper library's TryGetAttributeValue. Goal is to use a combination
        /// of the Attributes.TryGetValue and this method so we can cover as many cases as possible.
        /// This one covers strings
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="strAttributeName"></param>
        /// <param name="strAttributeValue"></param>
        /// <returns></returns>
        public static bool TryGetValue(this Entity entity, string strAttributeName, out string strAttributeValue)
        {
            strAttributeValue = null;

            if (entity.Attributes.IsNullOrEmpty()) return false;

            if (!entity.Attributes.Contains(strAttributeName))
                return false;

            try
            {
                // Casting a null attribute to string succeeds, so this can return true with a null
                // value. A value of another type throws and returns false.
                strAttributeValue = (string)entity.Attributes[strAttributeName];
                return true;
            }
            catch (Exception)
            {
                strAttributeValue = null;
                return false;
            }
        }

        /// <summary>
        /// A redeclaration of the helper library's TryGetAttributeValue. Goal is to use a combination
        /// of the Attributes.TryGetValue and this method so we can cover as many cases as possible.
        /// This one covers OptionSetValue objects
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="strAttributeName"></param>
        /// <param name="osvValue"></param>
        /// <returns></returns>
        public static bool TryGetValue(this Entity entity, string strAttributeName, out OptionSetValue osvValue)
        {
            osvValue = null;

            if (entity.Attributes.IsNullOrEmpty()) return false;

            if (!entity.Attributes.Contains(strAttributeName))
                return false;

            try
            {
                // As with strings, a null attribute returns true with a null OptionSetValue, so
                // callers must still null-check.
                osvValue = (OptionSetValue)entity.Attributes[strAttributeName];
                return true;
            }
            catch (Exception)
            {
                osvValue = null;
                return false;
            }
        }

        /// <summary>
        /// A redeclaration of the helper library's TryGetAttributeValue. Goal is to use a combination
        /// of the Attributes.TryGetValue and this method so we can cover as many cases as possible.
        /// This one covers booleans
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="strAttributeName"></param>
        /// <param name="bValue"></param>
        /// <returns></returns>
        public static bool TryGetValue(this Entity entity, string strAttributeName, out bool bValue)
        {
            bValue = false;

            if (entity.Attributes.IsNullOrEmpty()) return false;

            if (!entity.Attributes.Contains(strAttributeName))
                return false;

            try
            {
                // Casting a null value to bool throws, so a null attribute returns false with
                // bValue false.
                bValue = (bool)entity.Attributes[strAttributeName];
                return true;
            }
            catch (Exception)
            {
                bValue = false;
                return false;
            }
        }

        /// <summary>
        /// A redeclaration of the helper library's TryGetAttributeValue. Goal is to use a combination
        /// of the Attributes.TryGetValue and this method so we can cover as many cases as possible.
        /// This one covers EntityReference objects
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="strAttributeName"></param>
        /// <param name="refValue"></param>
        /// <returns></returns>
        public static bool TryGetValue(this Entity entity, string strAttributeName, out EntityReference refValue)
        {
            refValue = null;

            if (entity.Attributes.IsNullOrEmpty()) return false;

            if (!entity.Attributes.Contains(strAttributeName))
                return false;

            try
            {
                refValue = (EntityReference)entity.Attributes[strAttributeName];
                return true;
            }
            catch (Exception)
            {
                refValue = null;
                return false;
            }
        }

        /// <summary>
        /// A redeclaration of the helper library's TryGetAttributeValue. Goal is to use a combination
        /// of the Attributes.TryGetValue and this method so we can cover as many cases as possible.
        /// This one covers guids.
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="strAttributeName"></param>
        /// <param name="guidValue"></param>
        /// <returns></returns>
        public static bool TryGetValue(this Entity entity, string strAttributeName, out System.Guid guidValue)
        {
            guidValue = Guid.Empty;

            if (entity.Attributes.IsNullOrEmpty()) return false;

            if (!entity.Attributes.Contains(strAttributeName))
                return false;

            try
            {
                // A null value or a non-Guid value (for example an EntityReference) fails the cast
                // and returns false with Guid.Empty.
                guidValue = (System.Guid)entity.Attributes[strAttributeName];
                return true;
            }
            catch (Exception)
            {
                guidValue = Guid.Empty;
                return false;
            }
        }
        #endregion


        #region Relationship Checks
        /// <summary>
        /// Checks to see if a passed relationship schema name already exists in the system
        /// </summary>
        /// <param name="service"></param>
        /// <param name="strRelationshipSchemaName">A valid relationship schema name</param>
        /// <param name="relationshipMetadata">out param. Typically not used but could be useful in some cases</param>
        /// <returns></returns>
        public static bool RelationshipExists(this IOrganizationService service, string strRelationshipSchemaName, out RelationshipMetadataBase relationshipMetadata)
        {
            relationshipMetadata = null;

            if (strRelationshipSchemaName.IsNullOrEmpty())
                throw new InvalidPluginExecutionException("Cannot determine relationship existence without a valid schema name");

            RetrieveRelationshipRequest retRelationshipRequest = new RetrieveRelationshipRequest
            {
                Name = strRelationshipSchemaName
            };

            RetrieveRelationshipResponse retRelationshipResponse;
            try
            {
                retRelationshipResponse = (RetrieveRelationshipResponse)service.Execute(retRelationshipRequest);
                relationshipMetadata = retRelationshipResponse.RelationshipMetadata;
            }
            catch (Exception) { relationshipMetadata = null; }

            // Any failure of the request, not only a missing relationship, is reported as "does
            // not exist".
            return (relationshipMetadata != null);
        }


        /// <summary>
        /// Gets all one-to-many relationship metadata for a passed entity.
        /// </summary>
        /// <param name="service">organization service</param>
        /// <param name="strEntityLogicalName">Passed entity logical name. Must exist</param>
        /// <returns>The metadata results, which might be null in some reared circumstances</returns>
        public static OneToManyRelationshipMetadata[] GetOneToManyRelationshipDataFor(this IOrganizationService service, string strEntityLogicalName)
        {
            if (strEntityLogicalName.IsNullOrEmpty()) return null;

            OneToManyRelationshipMetadata[] oneToManyRelationships = null;
            try
            {
                RetrieveEntityRequest entRequest = new RetrieveEntityRequest()
                {
                    LogicalName = strEntityLogicalName.ToLower(),
                    EntityFilters = EntityFilters.Relationships
                };

                RetrieveEntityResponse entResponse = (RetrieveEntityResponse)service.Execute(entRequest);

                if (entResponse != null && entResponse.EntityMetadata != null)
                {
                    oneToManyRelationships = entResponse.EntityMetadata.OneToManyRelationships;
                }
            }
            catch (Exception) { oneToManyRelationships = null; }

            // A failed request returns null, the same as an empty name.
            return oneToManyRelationships;
        }

        /// <summary>
        /// Update's a relationship
        /// </summary>
        /// <param name="service">an organization service</param>
        /// <param name="relationship">A valid relationship metadata object</param>
        public static void UpdateRelationship(this IOrganizationService service, RelationshipMetadataBase relationship)
        {
            if (relationship == null)
                throw new InvalidPluginExecutionException("Cannot update null relationship");

            UpdateRelationshipRequest request = new UpdateRelationshipRequest()
            {
                Relationship = relationship
            };

            // The passed metadata is sent as the new definition of the relationship.
            service.Execute(request);
        }
        #endregion

        #region Transaction Status Checks
        /// <summary>
        /// Gets all non-completed transaction (status) entities that belong to the passed parent entity logical name and entity id.
        /// The parent entity must have a relationship to the status entity.
        /// </summary>
        /// <param name="service"></param>
        /// <param name="strEntityLogicalName">The parent entity's logical name</param>
        /// <param name="strEntityId">The parent entity's id</param>
        /// <returns>The incomplete status models, or null if there are none</returns>
        public static List<DocuSignStatusModel> GetIncompleteTransactionEntitiesFor(this IOrganizationService service, string strEntityLogicalName, string strEntityId)
        {
            if (strEntityLogicalName.IsNullOrEmpty())
                throw new InvalidPluginExecutionException("Cannot get incomplete transactions without an entity logical name");

            if (strEntityId.IsNullOrEmpty())
                throw new InvalidPluginExecutionException("Cannot get incomplete transactions without an entity id");

            RelationshipMetadataBase metadata = null;
            // The schema name is built the same way RelateEntitiesOneToMany builds it, with
            // "docusign" as the prefix and docusign_status as the referencing entity.
            string relationshipSchemaName = Utilities.BuildSchemaName("docusign", strEntityLogicalName, "docusign_status");
            // The lookup attribute queried below belongs to this relationship. When the
            // relationship is missing the method throws instead of running a query against an
            // attribute that does not exist.
            if (!RelationshipExists(service, relationshipSchemaName, out metadata))
                throw new InvalidPluginExecutionException($"DocuSign Transactions are not currently enabled for {strEntityLogicalName}");

            Guid guidParsedId;
            // Guid.Empty is rejected together with unparsable text, so a zero id can never match a
            // parent.
            if (!Guid.TryParse(strEntityId, out guidParsedId) || guidParsedId == Guid.Empty)
                throw new InvalidPluginExecutionException($"{strEntityId} is not a properly formatted entity id");

            // The column name comes from the logical name; for example "account" gives
            // "docusign_parent_accountid".
            ConditionExpression parentOfDocuSignEntityConditions = new ConditionExpression($"docusign_parent_{strEntityLogicalName}id", ConditionOperator.Equal, guidParsedId.ToString());
            // Only these four envelope statuses count as incomplete. Any other status value, or
            // none, is left out of the results.
            ConditionExpression incompleteStatusConditions = new ConditionExpression("docusign_envelopestatus", ConditionOperator.In, new string[] { "created", "sent", "delivered", "signed" });

            string[] requiredColumnNames = new string[]
            {
                "docusign_name",
                "docusign_envelopeid",
                "docusign_envelopestatus",
                "docusign_laststatuscheck",
                "docusign_laststatuschecktimestamp",
                "docusign_transactionaction",
                "docusign_emailsubject"
            };

            QueryExpression incompleteTransactionEntitiesQuery = new QueryExpression
            {
                ColumnSet = new ColumnSet(requiredColumnNames),
                EntityName = "docusign_status"
            };
            incompleteTransactionEntitiesQuery.Criteria.AddCondition(parentOfDocuSignEntityConditions);
            incompleteTransactionEntitiesQuery.Criteria.AddCondition(incompleteStatusConditions);

            var result = service.RetrieveMultiple(incompleteTransactionEntitiesQuery);

            List<DocuSignStatusModel> docusignStatusModels = new List<DocuSignStatusModel>();
            if (result != null && result.Entities != null && result.Entities.Count > 0)
            {
                foreach (var entity in result.Entities)
                {
                    docusignStatusModels.Add(new DocuSignStatusModel(entity));
                }
            }

            // Returns null rather than an empty list when nothing matches, so callers must
            // null-check.
            return (docusignStatusModels.Count > 0) ? docusignStatusModels : null;
        }

        /// <summary>
        /// Gets the max upload file size of a CRM organization with a passed guid
        /// </summary>
        /// <param name="service"></param>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public static int GetOrganizationsMaxUploadFileSize(this IOrganizationService service, Guid orgId)
        {
            // An empty id returns -1, not the default size, so callers have to handle a negative
            // result separately.
            if (orgId == Guid.Empty) return -1;

            Entity orgEntity = null;

            try
            {
                string[] columnNames = new string[]
                {
                    "maxuploadfilesize"
                };
                ColumnSet columns = new ColumnSet(columnNames);

                orgEntity = service.Retrieve("organization", orgId, columns);
            } catch (Exception) { }

            // A failed or swallowed retrieve also falls back to the default rather than -1.
            if (orgEntity == null || orgEntity.Attributes == null) return DEFAULT_MAX_UPLOAD_FILE_SIZE_IN_A_CRM_ORG;

            int uploadFileSize = orgEntity.GetAttributeValue<int>("maxuploadfilesize");
            // GetAttributeValue<int> yields 0 when the column is absent, so 0 is treated as "not
            // set". The fallback 5242880 is 5 * 1024 * 1024 bytes.
            return (uploadFileSize != 0) ? uploadFileSize : DEFAULT_MAX_UPLOAD_FILE_SIZE_IN_A_CRM_ORG;
        }

        public static int DEFAULT_MAX_UPLOAD_FILE_SIZE_IN_A_CRM_ORG = 5242880;

        /// <summary>
        /// Returns a flag indicating whether or not Activty Feed Posts Are enabled for a passed entity's logical name in the system
        /// </summary>
        /// <param name="service"></param>
        /// <param name="strEntityLogicalName"></param>
        /// <returns></returns>
        public static bool ActivityFeedPostsAreEnabledFor(this IOrganizationService service, string strEntityLogicalName)
        {
            if (IsNullOrEmpty(strEntityLogicalName)) return false;

            bool bEnabled = false;

            try
            {
                string[] columnNames = new string[]
                {
                    "msdyn_entityname",
                    "msdyn_status",
                    "statecode",
                    "statuscode"
                };

                QueryExpression postConfigQuery = new QueryExpression
                {
                    EntityName = "msdyn_postconfig",
                    ColumnSet = new ColumnSet(columnNames)
                };

                postConfigQuery.Criteria.AddCondition(new ConditionExpression("msdyn_entityname", ConditionOperator.Equal, strEntityLogicalName));
                // Only configurations with the wall turned on are considered, and only the first
                // returned record is checked.
                postConfigQuery.Criteria.AddCondition(new ConditionExpression("msdyn_configurewall", ConditionOperator.Equal, true));
                EntityCollection results = service.RetrieveMultiple(postConfigQuery);

                if (results != null && results.Entities != null && results.Entities.Count > 0)
                {
                    Entity postConfigEntity = results.Entities[0];

                    OptionSetValue stateCode = null, statusCode = null;
                    // Both TryGetValue calls must succeed before either .Value is read, and &&
                    // stops at the first false. An attribute that is present but null still casts
                    // to a null OptionSetValue and returns true. The null dereference that follows
                    // is caught below and leaves bEnabled false. Only statecode 0 with statuscode
                    // 1 counts as enabled.
                    bEnabled = (postConfigEntity.TryGetValue("statecode", out stateCode) && postConfigEntity.TryGetValue("statuscode", out statusCode) && stateCode.Value == 0 && statusCode.Value == 1);
                }

            } catch (Exception) { }

            return bEnabled;
        }


        /// <summary>
        /// Creates a text activity feed post regarding the passed parent entity reference.
        /// </summary>
        /// <param name="service">the organization service</param>
        /// <param name="parentOfNewPost"></param>
        /// <param name="strPostCaption"></param>
        /// <param name="osvSource"></param>
        public static void MakeAnActivityFeedPost(this IOrganizationService service, EntityReference parentOfNewPost, string strPostCaption, OptionSetValue osvSource)
        {
            // Create a new regarding Post.
            Entity post = new Entity("post");

            // Set the regarding entity.
            post.Attributes["regardingobjectid"] = parentOfNewPost;

            // Set the text body of the post.
            post.Attributes["text"] = strPostCaption;

            // Set the post source type.
            post.Attributes["source"] = osvSource;

            // The post is created regarding the passed reference. No check is made that feeds are
            // enabled for its entity first.
            service.Create(post);
        }

        /// <summary>
        /// Checks to see if a DocuSign User entity already exists for a passed CRM user.
        /// </summary>
        /// <param name="service"></param>
        /// <param name="crmUser"></param>
        /// <param name="resultingDocuSignUser"></param>
        /// <returns></returns>
        public static bool DocuSignUserEntityExistsFor(this IOrganizationService service, UserModel crmUser, out DocuSignUserModel resultingDocuSignUser)
        {
            resultingDocuSignUser = null;

            if (crmUser == null || crmUser.Id == Guid.Empty) return false;

            QueryByAttribute userQuery = new QueryByAttribute(DocuSignUserModel.LOGICAL_NAME);
            userQuery.ColumnSet = new ColumnSet(true);
            userQuery.Attributes.Add("docusign_crmuserid");
            // The CRM user id is matched as text against docusign_crmuserid. When several records
            // match, only the first one is used.
            userQuery.Values.Add(crmUser.Id.ToString());

            EntityCollection results;
            try
            {
                results = service.RetrieveMultiple(userQuery);
                if (results != null && !results.Entities.IsNullOrEmpty())
                {
                    resultingDocuSignUser = new DocuSignUserModel(results.Entities[0]);
                }
            }
            catch (Exception) { }

            // Query failures are swallowed and reported as "no DocuSign user".
            return (resultingDocuSignUser != null);
        }

        /// <summary>
        /// Schedules the bulk deletion of all DocuSign data, optionally including the account configuration entities
        /// </summary>
        /// <param name="service"></param>
        /// <param name="bIncludingAccountConfigEntities"></param>
        public static void ScheduleTheDeletionOfAllDocuSignData(this IOrganizationService service, bool bIncludingAccountConfigEntities = false)
        {
            if (service == null)
                throw new InvalidPluginExecutionException("Cannot perform DocuSign data deletion without an organization service");

            // Each call submits its own background job. This method returns once the jobs are
            // submitted, before any data is gone.
            service.AsynchronouslyBulkDeleteAll("docusign_status");
            service.AsynchronouslyBulkDeleteAll("docusign_entity");
            service.AsynchronouslyBulkDeleteAll("docusign_user");
            service.AsynchronouslyBulkDeleteAll("docusign_trace");
            service.AsynchronouslyBulkDeleteAll("docusign_request");
            // Account configuration records are removed only when the caller asks for it
            // explicitly.
            if (bIncludingAccountConfigEntities)
                service.AsynchronouslyBulkDeleteAll("docusign_accountconfiguration");
        }

        #region DocuSign Entity Sync Related

        /// <summary>
        /// Determines if a DocuSign entity record already exists for a passed entity logical name
        /// </summary>
        /// <param name="service"></param>
        /// <param name="strEntityLogicalName"></param>
        /// <param name="resultingEntity"></param>
        /// <returns></returns>
        public static bool DocuSignEntityAlreadyExistsFor(this IOrganizationService service, string strEntityLogicalName, out Entity resultingEntity)
        {
            resultingEntity = null;
            if (IsNullOrEmpty(strEntityLogicalName)) return false;


            QueryExpression entityQuery = new QueryExpression
            {
                EntityName = "docusign_entity",
                Distinct = true,
                ColumnSet = new ColumnSet(true)
            };
            // The logical name is compared exactly as passed, with no lowercasing. When several
            // records match, the first one is returned.
            entityQuery.Criteria.AddCondition(new ConditionExpression("docusign_entitylogicalname", ConditionOperator.Equal, strEntityLogicalName));

            EntityCollection results;
            try
            {
                results = service.RetrieveMultiple(entityQuery);
                if (results != null && !results.Entities.IsNullOrEmpty())
                {
                    resultingEntity = results.Entities[0];
                }
            }
            catch { }

            return (resultingEntity != null);
        }

        #endregion

        #endregion

        #endregion
    }
}
