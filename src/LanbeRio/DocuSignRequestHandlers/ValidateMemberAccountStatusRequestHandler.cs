/*
 * Asks a partner API server whether the calling CRM user is a valid member of the configured
 * system-send DocuSign account, and returns the server's raw JSON reply. GetJSONSerializedResponse
 * checks its inputs and loads the user and account configuration. ValidateMemberAccountStatus then
 * builds an encrypted credential token, posts it with the account and CRM details, and parses the
 * reply. A reply carrying an Error field becomes an InvalidPluginExecutionException; a reply that
 * parses to null becomes a plain Exception.
 */
using DocuSign.LanbeRio;
using DocuSign.LanbeRio.DocuSignRequestHandlers;
using DocuSign.DSREST;
using DocuSign.EntityModels;
using DocuSign.Exceptions;
using DocuSign.Integrations.Encryption;
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

namespace DocuSign.LanbeRio.DocuSignRequestHandlers
{
    public class ValidateMemberAccountStatusRequestHandler : AbstractDocuSignRequestHandler, IDocuSignRequestHandler
    {
        private string ValidateMemberAccountStatus(DocuSignAccountConfigModel accountConfigModel, UserModel userModel)
        {
            if (ConfigurationProperties.PartnerHostName.ToLower() == "localhost")
            {
                // external server request will fail if this is localhost
                throw new InvalidPluginExecutionException("Cannot call API when target API server is `localhost'.  Deploy to a server reachable from this CRM tenant and try again.");
            }
            // The endpoint path is fixed; only the host comes from
            // ConfigurationProperties.PartnerHostName.
            String url = string.Format(
                  "https://{0}/partners/msdynamics/api/ValidateMemberAccountStatus",
                  ConfigurationProperties.PartnerHostName);

            // Two separate AES instances are needed. One is initialised with the configuration's
            // EncryptionKey to decrypt the stored API password, and the other with RotationKey to
            // encrypt the token sent to the partner server.
            Crypto crypto = new Crypto(new AesManaged());
            crypto.Init(accountConfigModel.EncryptionKey);

            Crypto rotationCrypto = new Crypto(new AesManaged());
            rotationCrypto.Init(ConfigurationProperties.RotationKey);

            // The plaintext token is the Base64 of the system-send user id, a comma, then the
            // decrypted API password. Base64 text contains no commas, so the first comma marks
            // where the id ends even if the password itself contains commas.
            string encryptedCredentials= rotationCrypto.Encrypt(
                        Convert.ToBase64String(Encoding.UTF8.GetBytes(accountConfigModel.DocuSignSystemSendUserId))
                        + "," + crypto.Decrypt(accountConfigModel.DocuSignEncryptedAPIPassword));

            // Only scheme and host are kept, so any path, query or port in the stored base URL is
            // dropped before sending.
            Uri baseUrlProtocol = new Uri(accountConfigModel.DocuSignBaseUrl);

            String baseUrl = baseUrlProtocol.Scheme + "://" + baseUrlProtocol.Host;

            ValidateMemberAccountStatusRequestJson requestJson = new ValidateMemberAccountStatusRequestJson
            {
                T = encryptedCredentials,
                BaseUrl = baseUrl,
                CRMHost = accountConfigModel.CRMHostname,
                RefreshToken = accountConfigModel.CRMRefreshToken,
                CRMUserId = userModel.Id.ToString(),
                AccountId = accountConfigModel.DocuSignSystemSendAccountGuid
            };

            String json;
            using (MemoryStream msJson = new MemoryStream())
            {
                // DataContractJsonSerializer writes the DataMember names, so the body uses keys
                // such as t and baseUrl rather than the property names.
                new DataContractJsonSerializer(typeof(ValidateMemberAccountStatusRequestJson)).WriteObject(msJson, requestJson);
                json = Encoding.UTF8.GetString(msJson.ToArray());
            }

            HttpWebRequest httpWebRequest = (HttpWebRequest) HttpWebRequest.Create(url);
            httpWebRequest.ContentType = "application/json";
            httpWebRequest.Method = "POST";

            // The body is written and its stream closed before GetResponse, which sends the
            // request.
            using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
            {
                streamWriter.Write(json);
            }

            // GetResponse throws a WebException for error status codes, so only a successful reply
            // reaches the parsing below.
            HttpWebResponse httpWebResponse = (HttpWebResponse) httpWebRequest.GetResponse();
            string jsonResult = "";
            using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
            {
                jsonResult = streamReader.ReadToEnd();
            }

            var serializer = new DataContractJsonSerializer(typeof(ValidateMemberAccountStatusResponse));
            ValidateMemberAccountStatusResponse response = null;
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(jsonResult)))
            {
                response = (ValidateMemberAccountStatusResponse) serializer.ReadObject(ms);
            }

            if (response == null)
            {
                throw new Exception("Error: Failed to parse the following json response from DocuSign: " + (jsonResult ?? "unknown json string"));
            }

            // A non-empty Error turns the reply into an exception whose text is ErrorDescription.
            // For the two membership and authentication codes, a prompt to contact the
            // administrator is appended.
            if (!string.IsNullOrEmpty(response.Error))
            {
                StringBuilder exceptionMsg = new StringBuilder();
                exceptionMsg.Append(response.ErrorDescription);
                if (response.Error.Equals("USER_DOES_NOT_BELONG_TO_SPECIFIED_ACCOUNT") || 
                    response.Error.Equals("USER_AUTHENTICATION_FAILED"))
                {
                    exceptionMsg.Append(" Please contact your administrator.");
                }
                throw new InvalidPluginExecutionException(exceptionMsg.ToString());
            }

            // The raw reply text is returned unchanged, so fields not declared on
            // ValidateMemberAccountStatusResponse still reach the caller.
            return jsonResult;
        }

        /// <summary>
        /// All three inputs are required. The user comes from context.UserId, and the configuration
        /// entity must exist before any network call is made.
        /// </summary>
        public string GetJSONSerializedResponse(IPluginExecutionContext context, IOrganizationService service, ITracingService trace, List<DocuSignRequestPayloadParam> requestParameters)
        {
            if (context == null)
            {
                throw new InvalidPluginExecutionException(
                    "Cannot validate member on account without an execution context");
            }
            if (service == null)
            {
                throw new InvalidPluginExecutionException(
                    "Cannot validate member on account without an organization service");
            }
            if (trace == null)
            {
                throw new InvalidPluginExecutionException(
                    "Cannot validate member on account without a tracing service");
            }
            UserModel curUserModel = service.GetUserById(context.UserId, true);
            if (curUserModel == null)
            {
                throw new InvalidPluginExecutionException(
                    "Failed to retrieve info for crm user with id " + context.UserId.ToString());
            }
            DocuSignAccountConfigModel accountConfigModel = null;
            if (!service.AlreadyHasValidDocuSignConfigurationEntity(out accountConfigModel))
            {
                throw new InvalidPluginExecutionException(
                    "Could not find a DocuSign account configuration - please contact your system administrator");
            }
            return ValidateMemberAccountStatus(accountConfigModel, curUserModel);
        }

        /// <summary>
        /// Request body for the partner endpoint. Each property maps to a lowercase JSON key, and
        /// IsRequired false lets deserialization accept bodies lacking any of them.
        /// </summary>
        [DataContract]
        public class ValidateMemberAccountStatusRequestJson
        {
            [DataMember(Name = "t", IsRequired = false)]
            public string T { get; set; }

            [DataMember(Name = "baseUrl", IsRequired = false)]
            public string BaseUrl { get; set; }

            [DataMember(Name = "crmHost", IsRequired = false)]
            public string CRMHost { get; set; }

            [DataMember(Name = "refreshToken", IsRequired = false)]
            public string RefreshToken { get; set; }

            [DataMember(Name = "crmUserId", IsRequired = false)]
            public string CRMUserId { get; set; }

            [DataMember(Name = "accountId", IsRequired = false)]
            public string AccountId { get; set; }
        }
    }
}
