/*
 * Serves as the plugin entry point for DocuSign request records. It checks that the caller has
 * plugin permission, picks a tracer, then hands context, service and tracer to a handler chosen by
 * message and stage. Only a pre-operation Create has a handler, so every other registration passes
 * through untouched.
 */
namespace DocuSign
{
    using System;
    using Microsoft.Xrm.Sdk;
    using DocuSign.LanbeRio.PluginExecutionHandlers;

    public class DocuSignRequest : IPlugin
    {
        /// <summary>
        /// Execute
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationService service = factory.CreateOrganizationService(context.UserId);

            EntityModels.UserModel user = service.GetUserById(context.UserId, true);
            if (!user.HasPluginPermission())
            {
                // Unlike the configuration plugin, a user without permission gets an exception
                // here, which blocks the operation.
                throw new InvalidPluginExecutionException("User does not have the appropriate permissions to carry out this action.");
            }

            ITracingService tracingService = (user.HasDocuSignTraceRole()) ? new DSCrmTrace(serviceProvider, true) : (ITracingService)serviceProvider.GetService(typeof(ITracingService));

            // A null handler means this message and stage need no work.
            IPluginExecutionHandler executionHandler = GetExecutionHandlerFor(context);
            if (executionHandler != null)
            {
                executionHandler.Execute(context, service, tracingService);
            }
        }

        /// <summary>
        /// Get an instance of the appropriate plugin execution handler that will handle this shape of request
        /// </summary>
        protected IPluginExecutionHandler GetExecutionHandlerFor(IPluginExecutionContext context)
        {
            // With no context, there is no message to choose a handler by.
            if (context == null) { return null; }

            IPluginExecutionHandler retval = null;
            string msg = context.MessageName.ToLower();
            switch (msg)
            {
                case MessageNameEnum.Create:
                    // A Create at any other stage, such as post-operation, gets no handler.
                    if (context.IsExecutingInPreOperationStage())
                    {
                        retval = new DocuSignRequest_Create_PreOp();
                    }
                    break;
                default:
                    // we are handling this plugin's messages, don't break existing send operation via event
                    retval = null;
                    break;
            }
            return retval;
        }
    }
}
