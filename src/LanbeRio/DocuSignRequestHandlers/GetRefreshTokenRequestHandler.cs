/*
 * Returns the stored CRM refresh token from the DocuSign account configuration as a one-field JSON
 * object.
 */
using DocuSign.EntityModels;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System.Collections.Generic;
using DocuSign.DSREST;

namespace DocuSign.LanbeRio.DocuSignRequestHandlers
{
    public class GetRefreshTokenRequestHandler : AbstractDocuSignRequestHandler, IDocuSignRequestHandler
    {
        #region IDocuSignRequestHandler Members

        public string GetJSONSerializedResponse(IPluginExecutionContext context, IOrganizationService service, ITracingService trace, List<DocuSignRequestPayloadParam> requestParameters)
        {
            // Every account configuration record is read with all columns. The token is returned
            // only when exactly one record exists; zero or several give a null reply.
            QueryExpression apiConfigQuery = new QueryExpression()
            {
                ColumnSet = new ColumnSet(true),
                EntityName = "docusign_accountconfiguration"
            };

            EntityCollection apiConfigCollection = service.RetrieveMultiple(apiConfigQuery);
            if (apiConfigCollection != null && apiConfigCollection.Entities.Count == 1)
            {
                DocuSignAccountConfigModel accountConfig = new DocuSignAccountConfigModel(apiConfigCollection.Entities[0]);
                return "{\"refreshtoken\":\"" + accountConfig.CRMRefreshToken + "\"}";
            }
            return null;
        }

        #endregion
    }
}
