/*
 * Answers with the configured partner hostname as a one-field JSON object.
 */
using DocuSign.EntityModels;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System.Collections.Generic;
using DocuSign.DSREST;

namespace DocuSign.LanbeRio.DocuSignRequestHandlers
{
    public class GetPartnersHostnameRequestHandler : AbstractDocuSignRequestHandler, IDocuSignRequestHandler
    {
        #region IDocuSignRequestHandler Members

        /// <summary>
        /// The reply depends only on ConfigurationProperties.PartnerHostName, inserted between the
        /// quotes as it is.
        /// </summary>
        public string GetJSONSerializedResponse(IPluginExecutionContext context, IOrganizationService service, ITracingService trace, List<DocuSignRequestPayloadParam> requestParameters)
        {
            return "{\"partnersHostname\":\"" + ConfigurationProperties.PartnerHostName + "\"}";
        }

        #endregion
    }
}
