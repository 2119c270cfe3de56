/*
 * Returns one page of DocuSign entity records as a JSON array. The page and pageSize integers are
 * required and searchFilter is optional; all three are read from the request parameters. They are
 * passed to DocuSignEntity.GetPagedAlphabetizedDocuSignEntities, and the resulting list is
 * serialized to a UTF-8 string with DataContractJsonSerializer.
 */
using DocuSign.EntityModels;
using Microsoft.Xrm.Sdk;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using DocuSign.DSREST;

namespace DocuSign.LanbeRio.DocuSignRequestHandlers
{
    public class GetDocuSignEntitiesRequestHandler : AbstractDocuSignRequestHandler, IDocuSignRequestHandler
    {
        public string GetJSONSerializedResponse(IPluginExecutionContext context, IOrganizationService service, ITracingService trace, List<DocuSignRequestPayloadParam> requestParameters)
        {
            int intPage = 0;
            int intPageSize = 0;
            string strSearchFilter = null;

            // Both paging values are required; a false result from TryGetParam ends the call with
            // a plugin exception before any query runs.
            if (!TryGetParam(requestParameters, "page", out intPage))
            {
                throw new InvalidPluginExecutionException("Missing required page parameter");
            }
            if (!TryGetParam(requestParameters, "pageSize", out intPageSize))
            {
                throw new InvalidPluginExecutionException("Missing required pageSize parameter");
            }

            //searchFilter is optional
            TryGetParam(requestParameters, "searchFilter", out strSearchFilter);

            //get values as response
            List<DocuSignEntityForJson> responseData = DocuSignEntity.GetPagedAlphabetizedDocuSignEntities(service, intPage, intPageSize, strSearchFilter);
            // A null or empty result is replaced with an empty list, so the response is the JSON
            // array "[]" rather than null.
            if (responseData.IsNullOrEmpty())
            {
                responseData = new List<DocuSignEntityForJson>();
            }

            string strResponseData = null;
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(List<DocuSignEntityForJson>));
            using (MemoryStream ms = new MemoryStream())
            {
                ser.WriteObject(ms, responseData);
                strResponseData = Encoding.UTF8.GetString(ms.ToArray());
            }

            return strResponseData;
        }
    }
}
