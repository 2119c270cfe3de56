/*
 * Lists the DocuSign login accounts reachable with a supplied email and password in a chosen
 * environment, returned as a JSON array. The execution context, organization service and tracing
 * service are not used, and no account configuration entity is read. The credentials come straight
 * from the request parameters and go to the static DS.GetLoginAccounts call.
 */
using DocuSign.LanbeRio;
using DocuSign.DSREST;
using DocuSign.EntityModels;
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.Serialization.Json;
using DocuSign.Exceptions;
using Microsoft.Xrm.Sdk.Messages;
using System.Security.Cryptography;
using DocuSign.Integrations.Encryption;

namespace DocuSign.LanbeRio.DocuSignRequestHandlers
{
    public class GetDocuSignAccountsRequestHandler : AbstractDocuSignRequestHandler, IDocuSignRequestHandler
    {
        public string GetJSONSerializedResponse(IPluginExecutionContext context, IOrganizationService service, ITracingService trace, List<DocuSignRequestPayloadParam> requestParameters)
        {
            // for now, we will not expect an execution context, organization service or tracing service
            string strAccountLogin = null;
            if (!TryGetParam(requestParameters, "email", out strAccountLogin) || strAccountLogin.IsNullOrEmpty())
            {
                throw new InvalidPluginExecutionException("Missing required 'email' parameter");
            }
            string strPassword = null;
            if (!TryGetParam(requestParameters, "password", out strPassword) || strPassword.IsNullOrEmpty())
            {
                throw new InvalidPluginExecutionException("Missing required 'password' parameter");
            }
            int envValue = -1;
            // The environment must be an integer option-set value accepted by
            // Utilities.IsValidEnvironment. It is then mapped to a DS.DocuSignEnv for the login
            // call.
            if (!TryGetParam(requestParameters, "environmentValue", out envValue))
            {
                throw new InvalidPluginExecutionException("Missing required 'environmentValue" +
                    "' parameter (which is expected to be an integer corresponding to an environment option-set-value");
            }
            OptionSetValue envOSV = new OptionSetValue() { Value = envValue };
            if (!Utilities.IsValidEnvironment(envOSV))
            {
                throw new InvalidPluginExecutionException("Environment value " + envValue + " is not valid");
            }
            DS.DocuSignEnv dsEnv = DocuSignConfiguration.GetEnvironmentFor(envOSV);
            LoginAccountList loginAccountsInfo = DS.GetLoginAccounts(strAccountLogin, strPassword, dsEnv);
            // No result, or a result with an empty account list, yields an empty array rather than
            // an error.
            if (loginAccountsInfo == null || loginAccountsInfo.loginAccounts.IsNullOrEmpty())
            {
                return "[]";
            }
            StringBuilder sb = new StringBuilder();
            // Each account is serialized with its own ToJson and joined with commas, so two
            // accounts give a two-element array.
            foreach (LoginAccount loginAccount in loginAccountsInfo.loginAccounts)
            {
                if(sb.Length > 0)
                {
                    sb.Append(",");
                }
                sb.Append(loginAccount.ToJson());
            }
            return "[" + sb.ToString() + "]";
        }
    }
}
