/*
 * Returns a DocuSign console URL for the calling CRM user. It first checks that the context,
 * service and tracer are present. It then finds the caller's CRM user and linked DocuSign user
 * entity, and loads the account configuration with its system send user id and encrypted API
 * password. These values and the caller's DocuSignId are passed to GetConsoleUrl on a DS instance.
 * The resulting ViewResponse is returned through its ToJson method, or an empty string when none
 * comes back.
 */
using Microsoft.Xrm.Sdk;
using System.Collections.Generic;
using DocuSign.DSREST;
using DocuSign.EntityModels;

namespace DocuSign.LanbeRio.DocuSignRequestHandlers
{
    public class GoToDocuSignRequestHandler : AbstractDocuSignRequestHandler, IDocuSignRequestHandler
    {
        public string GetJSONSerializedResponse(IPluginExecutionContext context, IOrganizationService service, ITracingService trace, List<DocuSignRequestPayloadParam> requestParameters)
        {
            // All three services are checked up front, so a missing one fails with a specific
            // message before any lookup.
            if (context == null)
            {
                throw new InvalidPluginExecutionException("Cannot add member to account without an execution context");
            }
            if (service == null)
            {
                throw new InvalidPluginExecutionException("Cannot add member to account without an organization service");
            }
            if (trace == null)
            {
                throw new InvalidPluginExecutionException("Cannot add member to account without a tracing service");
            }

            UserModel currentUserModel = service.GetUserById(context.UserId, true);
            if (currentUserModel == null)
            {
                throw new InvalidPluginExecutionException("Failed to retrieve info for crm user with id " + context.UserId.ToString());
            }

            DocuSignUserModel docusignUserModel;
            if (!service.DocuSignUserEntityExistsFor(currentUserModel, out docusignUserModel))
            {
                throw new InvalidPluginExecutionException("Could not find the current user - please contact your system administrator");
            }

            DocuSignAccountConfigModel docuSignAccountConfigModel;
            if (!service.AlreadyHasValidDocuSignConfigurationEntity(out docuSignAccountConfigModel))
            {
                throw new InvalidPluginExecutionException("Could not find a DocuSign account configuration - please contact your system administrator");
            }

            // Unlike the first-signer handler, this call uses the configuration's system send user
            // id rather than the login email; the caller's DocuSignId is passed as the third
            // argument.
            string docuSignUser = docuSignAccountConfigModel.DocuSignSystemSendUserId;
            if (docuSignUser.IsNullOrEmpty())
            {
                throw new InvalidPluginExecutionException("Failed to retrieve DocuSign account login - please contact your system administrator");
            }

            string docuSignPw = docuSignAccountConfigModel.DocuSignEncryptedAPIPassword;
            if (docuSignPw.IsNullOrEmpty())
            {
                throw new InvalidPluginExecutionException("Failed to retrieve DocuSign account credentials - please contact your system administrator");
            }
            DS ds = new DS(docuSignAccountConfigModel);
            ViewResponse viewResponse = ds.GetConsoleUrl(docuSignUser, docuSignPw, docusignUserModel.DocuSignId);
            // A null response gives an empty string rather than JSON, so callers must accept an
            // empty body.
            if (viewResponse != null)
            {
                return viewResponse.ToJson();
            }
            else
            {
                return string.Empty;
            }
        }
    }
}
