using DocuSign.DSREST;
using Microsoft.Xrm.Sdk;
using System.Collections.Generic;

namespace DocuSign.LanbeRio.DocuSignRequestHandlers
{
    /// <summary>
    /// Answers one named docusign_request with the JSON that is saved as its docusign_response.
    /// </summary>
    public interface IDocuSignRequestHandler
    {
        string GetJSONSerializedResponse(IPluginExecutionContext context, IOrganizationService service, ITracingService trace, List<DocuSignRequestPayloadParam> requestParameters);
    }
}
