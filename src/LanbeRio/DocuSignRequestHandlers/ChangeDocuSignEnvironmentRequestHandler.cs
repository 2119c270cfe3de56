/*
 * Changes the DocuSign environment stored on the account configuration. The integer parameter is
 * checked as an environment option-set value. A first-time setting is simply saved. A differing
 * value resets the configuration and requests bulk deletion of all status, user, trace and request
 * records, while an equal value writes nothing. Every success path returns _defaultReturnJSON.
 */
using DocuSign.DSREST;
using DocuSign.EntityModels;
using Microsoft.Xrm.Sdk;
using System.Collections.Generic;

namespace DocuSign.LanbeRio.DocuSignRequestHandlers
{
    public class ChangeDocuSignEnvironmentRequestHandler : AbstractDocuSignRequestHandler, IDocuSignRequestHandler
    {
        public string GetJSONSerializedResponse(IPluginExecutionContext context, IOrganizationService service, ITracingService trace, List<DocuSignRequestPayloadParam> requestParameters)
        {
            int newEnvironmentValue = -1;
            // A missing parameter throws before any record is read or written.
            if (!TryGetParam(requestParameters, "newEnvironmentValue", out newEnvironmentValue))
            {
                throw new InvalidPluginExecutionException("Missing required 'newEnvironmentValue" +
                    "' parameter, which is expected to be an integer corresponding to an environment option-set-value");
            }
            OptionSetValue newEnvironmentOSV = new OptionSetValue() { Value = newEnvironmentValue };
            if (!Utilities.IsValidEnvironment(newEnvironmentOSV))
            {
                throw new InvalidPluginExecutionException("Encountered unsupported environment value " + newEnvironmentValue);
            }
            DocuSignAccountConfigModel accountConfig = null;
            if (!service.AlreadyHasValidDocuSignConfigurationEntity(out accountConfig))
            {
                throw new InvalidPluginExecutionException(
                    "Cannot update DocuSign environment without a valid account config entity");
            }
            if (accountConfig.DocuSignEnvironmentOSV == null)
            {
                // no change - it's the first time setting environment!
                accountConfig.DocuSignEnvironmentOSV = newEnvironmentOSV;
                service.Update(accountConfig.UnderlyingEntity);
            }
            else if (accountConfig.DocuSignEnvironmentOSV.Value != newEnvironmentOSV.Value)
            {
                // Resetting happens before the new value is assigned, so the reset cannot
                // overwrite the environment being set; records of the four entities are then
                // deleted by entity name.
                accountConfig.ResetToNewEnvironmentState();
                accountConfig.DocuSignEnvironmentOSV = newEnvironmentOSV;
                service.AsynchronouslyBulkDeleteAll("docusign_status");
                service.AsynchronouslyBulkDeleteAll("docusign_user");
                service.AsynchronouslyBulkDeleteAll("docusign_trace");
                service.AsynchronouslyBulkDeleteAll("docusign_request");
                // The configuration is saved only after all four deletions are requested.
                service.Update(accountConfig.UnderlyingEntity);
            }
            return _defaultReturnJSON;
        }
    }
}
