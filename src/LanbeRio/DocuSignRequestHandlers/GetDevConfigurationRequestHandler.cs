/*
 * Builds a development configuration payload and returns it as a JSON string. Each format returned
 * by SignedNameFormatManager.CreateAll becomes a value and description pair. That list is combined
 * with the partner host name and serialized to UTF-8 JSON with DataContractJsonSerializer.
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
    public class GetDevConfigurationRequestHandler : AbstractDocuSignRequestHandler, IDocuSignRequestHandler
    {
        public string GetJSONSerializedResponse(IPluginExecutionContext context, IOrganizationService service, ITracingService trace, List<DocuSignRequestPayloadParam> requestParameters)
        {
            // Value is converted with ToString, so the JSON field holds text whatever type Value
            // has.
            List<SignedNameFormatJson> signedNameFormats = SignedNameFormatManager.CreateAll().Select(o => new SignedNameFormatJson()
            {
                Value = o.Value.ToString(),
                Description = o.Description
            }).ToList();

            // Ensures the list is non-null before ToArray is called below.
            if (signedNameFormats.IsNullOrEmpty())
            {
                signedNameFormats = new List<SignedNameFormatJson>();
            }

            ConfigurationForJson responseData = new ConfigurationForJson()
            {
                partners_hostname = ConfigurationProperties.PartnerHostName,
                signed_name_formats = signedNameFormats.ToArray()
            };


            string strResponseData = null;
            // The serializer writes into memory, and the bytes are decoded as UTF-8, the encoding
            // DataContractJsonSerializer writes by default.
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(ConfigurationForJson));
            using (MemoryStream ms = new MemoryStream())
            {
                ser.WriteObject(ms, responseData);
                strResponseData = Encoding.UTF8.GetString(ms.ToArray());
            }

            return strResponseData;
        }
    }
}
