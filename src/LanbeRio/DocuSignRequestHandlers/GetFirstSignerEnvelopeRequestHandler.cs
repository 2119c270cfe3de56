/*
 * Returns a recipient-view URL for an envelope, but only when the calling CRM user is the single
 * first signer. It checks entityId, which must be the GUID of a DocuSign status record, and
 * envelopeId. It then finds the caller's DocuSign user and the account configuration, and loads
 * the status record to build a return URL. Next it asks a DS instance for the envelope's
 * recipients and compares the signers with the lowest routing order against the caller's DocuSign
 * email. If they do not match, a ViewResponse with an empty url is serialized to JSON.
 */
using DocuSign.EntityModels;
using Microsoft.Xrm.Sdk;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System;
using System.Text;
using DocuSign.DSREST;

namespace DocuSign.LanbeRio.DocuSignRequestHandlers
{
    public class GetFirstSignerEnvelopeRequestHandler : AbstractDocuSignRequestHandler, IDocuSignRequestHandler
    {
        public string GetJSONSerializedResponse(IPluginExecutionContext context, IOrganizationService service, ITracingService trace, List<DocuSignRequestPayloadParam> requestParameters)
        {
            string strEntityId = null;
            // The parameter must be present and non-empty; it is then parsed as a GUID and used as
            // the id of the status record retrieved below.
            if (!TryGetParam(requestParameters, "entityId", out strEntityId) || strEntityId.IsNullOrEmpty())
            {
                throw new InvalidPluginExecutionException("Missing required 'entityId' parameter");
            }
            Guid crmEntityId = Guid.Empty;
            if (!Guid.TryParse(strEntityId, out crmEntityId))
            {
                throw new InvalidPluginExecutionException("Unable to convert '" + strEntityId + "' to GUID");
            }

            string strEnvelopeId = null;
            if (!TryGetParam(requestParameters, "envelopeId", out strEnvelopeId) || strEnvelopeId.IsNullOrEmpty())
            {
                throw new InvalidPluginExecutionException("Missing required 'envelopeId' parameter");
            }

            // The caller is always the user running the plugin; no user id is taken from the
            // request.
            Guid crmUserId = context.UserId;

            UserModel senderModel = service.GetUserById(crmUserId, true);
            DocuSignUserModel docuSignUserModel = null;
            if (!service.DocuSignUserEntityExistsFor(senderModel, out docuSignUserModel))
            {
                throw new InvalidPluginExecutionException("Could not find a DocuSign User entity for the current user - transaction creation failed");
            }

            DocuSignAccountConfigModel docuSignAccountConfigModel = null;
            if (!service.AlreadyHasValidDocuSignConfigurationEntity(out docuSignAccountConfigModel))
            {
                throw new InvalidPluginExecutionException("Failed to retrieve DocuSign account config entity - cannot update envelope status");
            }

            // The login email and encrypted password from the account configuration are the
            // credentials passed to both DS calls below; if either is missing, the request stops.
            string docuSignUser = docuSignAccountConfigModel.LoginEmail;
            if (docuSignUser.IsNullOrEmpty())
            {
                throw new InvalidPluginExecutionException("Failed to retrieve login email from DocuSign account config");
            }

            string docuSignPw = docuSignAccountConfigModel.DocuSignEncryptedAPIPassword;
            if (docuSignPw.IsNullOrEmpty())
            {
                throw new InvalidPluginExecutionException("Failed to retrieve login password from DocuSign account config");
            }

            Entity entity = null;
            try
            {
                // Retrieves every column of the status record. Any failure, including a missing
                // record, is rethrown as a plugin exception that carries the original message.
                entity = service.Retrieve(DocuSignStatusModel.LOGICAL_NAME, crmEntityId, new Microsoft.Xrm.Sdk.Query.ColumnSet(true));
            }
            catch (Exception ex)
            {
                throw new InvalidPluginExecutionException("Unable to retrieve entity " + strEntityId + " from CRM: " + ex.Message);
            }
            DocuSignStatusModel updatedEnvelope = new DocuSignStatusModel(entity);

            // The return URL is built from the status record's ReturnUrlBase and id, plus the
            // envelope id from the request.
            string returnUrl = Utilities.GetReturnUrl(updatedEnvelope.ReturnUrlBase, updatedEnvelope.Id.ToString(), strEnvelopeId);

            DS dsToolkit = new DS(docuSignAccountConfigModel);
            RecipientList recipients = dsToolkit.GetEnvelopeRecipients(docuSignUser, docuSignPw, strEnvelopeId);

            // Default response with an empty url; it is serialized as-is when the caller is not
            // the single first signer.
            ViewResponse viewResponse = new ViewResponse()
            {
                url = ""
            };

            if (recipients.signers != null && recipients.signers.Count > 0)
            {
                // Example: routing orders 2, 1, 1 give a minimum of 1 and two first signers, so no
                // view is requested. Orders 1 and 2 give one first signer, whose email is then
                // compared.
                int minimumRoutingOrder = recipients.signers.Min(o => o.routingOrder);
                List<EnvelopeRecipient> firstSignerList = recipients.signers.Where(o => o.routingOrder == minimumRoutingOrder).ToList();
                // The email comparison ignores case, so capitalization differences between the two
                // addresses do not block the match.
                if (firstSignerList.Count == 1 && firstSignerList.First().email.Equals(docuSignUserModel.DocuSignEmailId, StringComparison.CurrentCultureIgnoreCase))
                {
                    viewResponse = dsToolkit.GetRecipientView(docuSignUser, docuSignPw, docuSignUserModel.DocuSignId, docuSignUserModel.DocuSignFullName, docuSignUserModel.DocuSignEmailId, strEnvelopeId, returnUrl);
                }
            }

            //serialize view response to json
            string strResponseData = null;
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(ViewResponse));
            using (MemoryStream ms = new MemoryStream())
            {
                ser.WriteObject(ms, viewResponse);
                strResponseData = Encoding.UTF8.GetString(ms.ToArray());
            }

            return strResponseData;
        }
    }
}
