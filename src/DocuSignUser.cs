/*
 * Runs as a Dynamics plugin on DocuSign user records and acts as the calling user. It loads that
 * user, stops at once if the user lacks plugin permission, and then picks a tracer. For a Create
 * whose Target is an entity, in the pre-operation stage, it fills in a missing account
 * configuration reference and a missing system user reference before the record is saved. It fails
 * the create when no valid configuration exists and none was supplied. Updates pass through
 * untouched, and other messages, including Delete on an entity reference, are only traced.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using System.Diagnostics;
using DocuSign.EntityModels;

namespace DocuSign
{
    public class DocuSignUser : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {

            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            // The service is created for context.UserId, so every query below runs with the
            // calling user's rights.
            IOrganizationService service = factory.CreateOrganizationService(context.UserId);
            
            UserModel CurrentUser = Extensions.GetUserById(service, context.UserId, true);
            // Users without plugin permission get no defaulting and no error, so the create
            // proceeds with only what the caller supplied.
            if (!CurrentUser.HasPluginPermission()) return;

            // Users with the DocuSign trace role get a DSCrmTrace instance; everyone else gets the
            // platform tracing service.
            ITracingService tracer = CurrentUser.HasDocuSignTraceRole() ? new DSCrmTrace(serviceProvider, true) : (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
            {
                Entity entity = (Entity)context.InputParameters["Target"];
                DocuSignUserModel dsu = new DocuSignUserModel(entity);
                
                switch (context.MessageName.ToLower())
                {
                    case "create":
                        if (context.IsExecutingInPreOperationStage())
                        {
                            DocuSignAccountConfigModel accountConfig;

                            // A stored valid configuration is used only as a default, so a
                            // caller-supplied reference with a non-empty Id is kept as is.
                            if(service.AlreadyHasValidDocuSignConfigurationEntity(out accountConfig))
                            {
                                if (dsu.DocuSignAccountConfigRef == null || dsu.DocuSignAccountConfigRef.Id == Guid.Empty)
                                {
                                    dsu.DocuSignAccountConfigRef = accountConfig.UnderlyingEntity.ToEntityReference();
                                }
                            }
                            else if (dsu.DocuSignAccountConfigRef == null || dsu.DocuSignAccountConfigRef.Id == Guid.Empty)
                            {
                                // Reached only when no valid configuration exists and the caller's
                                // reference is null or has an empty Guid.
                                throw new InvalidPluginExecutionException("Cannot create DocuSign User entities without an account configuration entity");
                            }

                            // When no system user was given, the record is tied to the user
                            // running the create.
                            if (dsu.SystemUserRef == null)
                            {
                                dsu.SystemUserRef = CurrentUser.UnderlyingEntity.ToEntityReference();
                            }
                            // CrmUserId is set from the final SystemUserRef's Id as a string,
                            // whether that reference was supplied or defaulted just above.
                            dsu.CrmUserId = dsu.SystemUserRef.Id.ToString();
                        }
                        break;
                    // Update is accepted with no changes and no tracing.
                    case "update":
                        break;
                    default:
                        tracer.Trace("Ignoring: {0} Execute- {1} stage: '{2}' primaryEntity: '{3}'", DocuSignUserModel.LOGICAL_NAME, (context.MessageName ?? "unknown message"), context.Stage.ToString(), (context.PrimaryEntityName ?? "unknown primary entity name"));
                        break;
                }
            }
            else if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is EntityReference)
            {
                EntityReference entRef = context.InputParameters["Target"] as EntityReference;
                switch (context.MessageName.ToLower())
                {
                    // Delete and every other message with a reference target are only traced, and
                    // no data is changed.
                    case "delete":
                        tracer.Trace("{0} Execute- {1} stage: '{2}' primaryEntity: '{3}'", entRef.LogicalName, context.MessageName, context.Stage.ToString(), context.PrimaryEntityName);
                        break;
                    default:
                        tracer.Trace("{0} Execute- {1} stage: '{2}' primaryEntity: '{3}'", entRef.LogicalName, "No Message Found- No Action Taken", context.Stage.ToString(), context.PrimaryEntityName);
                        break;
                }
            }
        }
    }
}
