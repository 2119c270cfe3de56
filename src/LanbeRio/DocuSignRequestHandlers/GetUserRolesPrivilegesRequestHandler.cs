/*
 * Reports, as JSON, which DocuSign-related CRM privileges a given user holds.
 * GetJSONSerializedResponse parses the userId parameter as a GUID, fetches that user's privileges
 * through GetDocuSignPrivilegesFor, and passes them to DeterminePrivileges. DeterminePrivileges
 * sorts the privilege names into five fixed groups and sets a flag for each group the user holds
 * in full. The result is serialized with DataContractJsonSerializer into a UTF-8 string.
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
    public class GetUserRolesPrivilegesRequestHandler : AbstractDocuSignRequestHandler, IDocuSignRequestHandler
    {
        /// <summary>
        /// Each of these arrays lists the six privilege names (Append, AppendTo, Create, Delete,
        /// Read, Write) for one entity. DeterminePrivileges compares the number of distinct names a
        /// user holds against each array's length.
        /// </summary>
        private static readonly string[] docuSignConfigurationPrivileges = new string[] { "prvAppenddocusign_accountconfiguration", "prvAppendTodocusign_accountconfiguration", "prvCreatedocusign_accountconfiguration", "prvDeletedocusign_accountconfiguration", "prvReaddocusign_accountconfiguration", "prvWritedocusign_accountconfiguration" };
        private static readonly string[] docuSignRequestPrivileges = new string[] { "prvAppenddocusign_request", "prvAppendTodocusign_request", "prvCreatedocusign_request", "prvDeletedocusign_request", "prvReaddocusign_request", "prvWritedocusign_request" };
        private static readonly string[] docuSignStatusPrivileges = new string[] { "prvAppenddocusign_status", "prvAppendTodocusign_status", "prvCreatedocusign_status", "prvDeletedocusign_status", "prvReaddocusign_status", "prvWritedocusign_status" };
        private static readonly string[] docuSignUserPrivileges = new string[] { "prvAppenddocusign_user", "prvAppendTodocusign_user", "prvCreatedocusign_user", "prvDeletedocusign_user", "prvReaddocusign_user", "prvWritedocusign_user" };
        /// <summary>
        /// Solution privileges count only toward is_admin; they have no flag of their own.
        /// </summary>
        private static readonly string[] builtInPrivileges = new string[] { "prvCreateSolution", "prvReadSolution", "prvWriteSolution", "prvDeleteSolution", "prvAppendSolution", "prvAppendToSolution" };

        /// <summary>
        /// Each group keeps only names found in its array, with Distinct applied. Without Distinct,
        /// a name listed twice in the input could push a count to six while one privilege is still
        /// missing. For example, five distinct names plus one repeat would count as six.
        /// </summary>
        public static UserPrivilegesForJson DeterminePrivileges(List<PrivilegeModel> privilegeModel)
        {
            UserPrivilegesForJson userPrivileges = new UserPrivilegesForJson()
            {
                config_privileges = privilegeModel.Where(o => docuSignConfigurationPrivileges.Contains(o.Name)).Select(o => o.Name).Distinct().ToArray(),
                request_privileges = privilegeModel.Where(o => docuSignRequestPrivileges.Contains(o.Name)).Select(o => o.Name).Distinct().ToArray(),
                status_privileges = privilegeModel.Where(o => docuSignStatusPrivileges.Contains(o.Name)).Select(o => o.Name).Distinct().ToArray(),
                user_privileges = privilegeModel.Where(o => docuSignUserPrivileges.Contains(o.Name)).Select(o => o.Name).Distinct().ToArray(),
                builtin_privileges = privilegeModel.Where(o => builtInPrivileges.Contains(o.Name)).Select(o => o.Name).Distinct().ToArray()
            };
            // Example: holding only Read, Write and Create on the status entity gives
            // status_privileges a length of 3, so has_status is false; holding all six makes it
            // true.
            userPrivileges.has_config = userPrivileges.config_privileges.Length == docuSignConfigurationPrivileges.Length;
            userPrivileges.has_request = userPrivileges.request_privileges.Length == docuSignRequestPrivileges.Length;
            userPrivileges.has_status = userPrivileges.status_privileges.Length == docuSignStatusPrivileges.Length;
            userPrivileges.has_user = userPrivileges.user_privileges.Length == docuSignUserPrivileges.Length;
            // is_admin needs all four entity groups plus all six Solution privileges.
            userPrivileges.is_admin = userPrivileges.has_config && userPrivileges.has_request
                    && userPrivileges.has_status && userPrivileges.has_user
                    && userPrivileges.builtin_privileges.Length == builtInPrivileges.Length;

            return userPrivileges;
        }

        public string GetJSONSerializedResponse(IPluginExecutionContext context, IOrganizationService service, ITracingService trace, List<DocuSignRequestPayloadParam> requestParameters)
        {
            string strUserId = null;

            // The user id comes from the request, so privileges can be reported for a user other
            // than the caller.
            if (!TryGetParam(requestParameters, "userId", out strUserId) || strUserId.IsNullOrEmpty())
            {
                throw new InvalidPluginExecutionException("Missing required 'entityId' parameter");
            }
            Guid crmUserId = Guid.Empty;
            if (!Guid.TryParse(strUserId, out crmUserId))
            {
                throw new InvalidPluginExecutionException("Unable to convert '" + strUserId + "' to GUID");
            }

            List<PrivilegeModel> userPrivileges = service.GetDocuSignPrivilegesFor(crmUserId);

            //json return
            string strResponseData = null;
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(UserPrivilegesForJson));
            using (MemoryStream ms = new MemoryStream())
            {
                ser.WriteObject(ms, DeterminePrivileges(userPrivileges));
                strResponseData = Encoding.UTF8.GetString(ms.ToArray());
            }

            // An empty serialization result is turned into a plugin exception rather than
            // returned.
            if (string.IsNullOrEmpty(strResponseData))
            {
                throw new InvalidPluginExecutionException("Unable to serialize UserPrivilegesForJson object");
            }
            return strResponseData;
        }
    }
}
