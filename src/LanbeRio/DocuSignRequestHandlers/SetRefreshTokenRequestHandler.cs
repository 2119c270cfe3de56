/*
 * Stores the refresh token sent in the request's 'token' parameter on the single DocuSign account
 * configuration record.
 */
using DocuSign.EntityModels;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System.Collections.Generic;
using DocuSign.DSREST;

namespace DocuSign.LanbeRio.DocuSignRequestHandlers
{
    public class SetRefreshTokenRequestHandler : AbstractDocuSignRequestHandler, IDocuSignRequestHandler
    {
        #region IDocuSignRequestHandler Members

        public string GetJSONSerializedResponse(IPluginExecutionContext context, IOrganizationService service, ITracingService trace, List<DocuSignRequestPayloadParam> requestParameters)
        {
            string refreshToken = null;
            // A missing parameter and an empty value fail alike, before any query runs.
            if (!TryGetParam(requestParameters, "token", out refreshToken) || refreshToken.IsNullOrEmpty())
            {
                throw new InvalidPluginExecutionException("Missing required 'token' parameter");
            }

            QueryExpression apiConfigQuery = new QueryExpression()
            {
                ColumnSet = new ColumnSet(true),
                EntityName = "docusign_accountconfiguration"
            };

            EntityCollection apiConfigCollection = service.RetrieveMultiple(apiConfigQuery);
            // Exactly one configuration must exist; zero or several throw, and nothing is written.
            if (apiConfigCollection != null && apiConfigCollection.Entities.Count == 1)
            {
                DocuSignAccountConfigModel accountConfig = new DocuSignAccountConfigModel(apiConfigCollection.Entities[0]);
                accountConfig.CRMRefreshToken = refreshToken;
                // After the token is set on the model, the update sends the model's underlying
                // entity, which was retrieved with all columns.
                service.Update(accountConfig.UnderlyingEntity);
            }
            else
            {
                throw new InvalidPluginExecutionException("Could not find the one DocuSign account configuration - the refresh token was not set");
            }
            // The success reply is a JSON array holding the string ok.
            return "[\"ok\"]";
        }

        #endregion
    }
}
