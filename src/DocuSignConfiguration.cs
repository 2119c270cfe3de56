/*
 * Guards changes to DocuSign account configuration records and maps their environment option to a
 * DocuSignEnv. Execute loads the calling user once. If the user lacks plugin permission, it
 * quietly does nothing. Otherwise it picks a tracer and branches on the shape of Target. For an
 * Entity target, a pre-operation Create needs an admin and no existing configuration, and a
 * pre-operation Update needs an admin. For an EntityReference target, a pre-operation Delete needs
 * an admin and then schedules the deletion of all DocuSign data. The static GetEnvironmentFor
 * accepts only the three known environment values and throws on anything else.
 */
namespace DocuSign
{
    using System;
    using Microsoft.Xrm.Sdk;
    using static DSREST.DS;

    public class DocuSignConfiguration : IPlugin
    {
        public void Execute(IServiceProvider serviceProvider)
        {
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationService service = factory.CreateOrganizationService(context.UserId);

            // This user model drives the permission check just below and the admin checks in each
            // branch.
            EntityModels.UserModel user = service.GetUserById(context.UserId, true);
            if (!user.HasPluginPermission())
            {
                return; // don't break create/update on configurations if unprivileged user - admins will configure once and then it locks down
            }

            // Users with the DocuSign trace role get a DSCrmTrace with logging on, so their traces
            // become records; everyone else gets the platform tracer.
            ITracingService tracingService = (user.HasDocuSignTraceRole()) ? new DSCrmTrace(serviceProvider, true) : (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            // Create and Update arrive with an Entity as Target, and Delete with an
            // EntityReference. A missing Target, or one of another type, falls through both
            // branches and nothing happens.
            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
            {
                Entity target = (Entity)context.InputParameters["Target"];
                EntityModels.DocuSignAccountConfigModel configEntity = new EntityModels.DocuSignAccountConfigModel(target); // make sure this thing is legit
                // Messages are compared in lower case against the MessageNameEnum constants.
                switch (context.MessageName.ToLower())
                {
                    case MessageNameEnum.Create:   // in a create we want to set some defaults if user didn't set them
                        switch (context.Stage)
                        {
                            // Throwing in pre-operation stops the Create before the record is
                            // saved.
                            case Extensions.PLUGIN_STAGE_PRE_OPERATION:
                                if (!user.HasAdminRole())
                                {
                                    throw new InvalidPluginExecutionException("Only system administrators can create docusign account configurations - please contact your system administrator");
                                }

                                // ensure that there isn't already an DocuSign Configuration Entity - only get one send account and one set of envelope creation preferences
                                // user needs to update the existing one, so update the existing configuration entity INSTEAD of creating a new one
                                EntityCollection configs = service.GetAllDocuSignConfigurationEntities();
                                // Any configuration found blocks the create, while a null
                                // collection or null Entities counts as none. A Create that passes
                                // this check therefore starts from no existing configuration.
                                if (configs != null && configs.Entities != null && configs.Entities.Count > 0)
                                {
                                    throw new InvalidPluginExecutionException("There are already 1 or more DocuSign Configuration Entities - try updating or removing those before creating a new one");
                                } // we're OK to create a new one since we don't have one already
                                break;
                            // Post-operation and any other stage take no action on Create.
                            case Extensions.PLUGIN_STAGE_POST_OPERATION:
                            default:
                                break;
                        }
                        // Create returns here instead of breaking, so it never writes the
                        // "Completed" trace below.
                        return;
                    case MessageNameEnum.Update:
                        // This trace is written at every stage of an Update, not only
                        // pre-operation.
                        tracingService.Trace(String.Format("{0} Execute- {1} stage: '{2}' primaryEntity: '{3}'", EntityModels.DocuSignAccountConfigModel.LOGICAL_NAME, context.MessageName, context.Stage.ToString(), context.PrimaryEntityName));

                        // in an update we want to check that the executing user is an admin
                        if (context.Stage == Extensions.PLUGIN_STAGE_PRE_OPERATION && !user.HasAdminRole())
                        {
                            // Only pre-operation is checked; other Update stages pass without the
                            // admin test.
                            throw new InvalidPluginExecutionException("Only system administrators can update DocuSign account configurations");
                        }
                        break;

                    // Other messages with an Entity target are traced and then return without the
                    // completion trace.
                    default:
                        tracingService.Trace(String.Format("{0} Execute- {1} stage: '{2}' primaryEntity: '{3}'", EntityModels.DocuSignAccountConfigModel.LOGICAL_NAME, "No Message Found- No Action Taken", context.Stage.ToString(), context.PrimaryEntityName));
                        return;
                }

                // Only Update reaches this point.
                tracingService.Trace(String.Format("Completed: {0} Execute- {1} stage: '{2}' primaryEntity: '{3}'", EntityModels.DocuSignAccountConfigModel.LOGICAL_NAME, context.MessageName, context.Stage.ToString(), context.PrimaryEntityName));
            }
            else if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is EntityReference)
            {
                // The reference is used only for its LogicalName in the traces.
                EntityReference configRef = context.InputParameters["Target"] as EntityReference;
                switch (context.MessageName.ToLower())
                {
                    case MessageNameEnum.Delete:
                        tracingService.Trace(String.Format("{0} Execute- {1} stage: '{2}' primaryEntity: '{3}'", configRef.LogicalName, context.MessageName, context.Stage.ToString(), context.PrimaryEntityName));

                        // The admin check comes before the scheduling, so a rejected Delete
                        // schedules nothing, and other stages do neither.
                        if (context.Stage == Extensions.PLUGIN_STAGE_PRE_OPERATION)
                        {
                            if (!user.HasAdminRole())
                            {
                                throw new InvalidPluginExecutionException("Only system administrators can delete DocuSign account configurations");
                            }
                            service.ScheduleTheDeletionOfAllDocuSignData(false);
                        }
                        break;

                    default:
                        // Other messages with a reference target are only traced.
                        tracingService.Trace(String.Format("{0} Execute- {1} stage: '{2}' primaryEntity: '{3}'", configRef.LogicalName, "No Message Found- No Action Taken", context.Stage.ToString(), context.PrimaryEntityName));
                        break;
                }
            }
        }

        /// <summary>
        /// Given an environment option set value - return an appropriate environment for quick manipulation
        /// raise an exception if environment is not recognized
        /// </summary>
        public static DocuSignEnv GetEnvironmentFor(OptionSetValue osv)
        {
            // A null option fails at once instead of mapping to NotSet.
            if (osv == null) { throw new InvalidPluginExecutionException("Cannot map null option set value to a DocuSign environment"); }
            // NotSet is never returned, because every case either assigns a value or throws.
            DocuSignEnv retval = DocuSignEnv.NotSet;
            switch (osv.Value)
            {
                // For example, an osv.Value equal to the Production member's integer gives
                // DocuSignEnv.Production.
                case (int)EntityModels.DocuSignAccountConfigModel.docuSignEnvironments.Production:
                    retval = DocuSignEnv.Production;
                    break;
                case (int)EntityModels.DocuSignAccountConfigModel.docuSignEnvironments.Demo:
                    retval = DocuSignEnv.Demo;
                    break;
                case (int)EntityModels.DocuSignAccountConfigModel.docuSignEnvironments.EU:
                    retval = DocuSignEnv.EU;
                    break;
                default:
                    // The error message includes the rejected value, which helps when an option
                    // has been added to the entity but not to this mapping.
                    throw new InvalidPluginExecutionException("Unrecognized option set value " + osv.Value + " has no corresponding/supported DocuSign environment");
            }
            return retval;
        }
    }
}
