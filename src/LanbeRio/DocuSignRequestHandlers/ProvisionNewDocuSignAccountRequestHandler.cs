using System;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;                         // For IOrganizationService, IPluginExecutionContext, ITracingService, Entity (and Entity Collection), etc.
using DocuSign.DSREST;
using DocuSign.EntityModels;

namespace DocuSign.LanbeRio.DocuSignRequestHandlers
{
    /// <summary>
    /// Handles an administrator's request to open a new signing account and store its settings as
    /// the organization's single account config record. Input errors, an existing valid config, a
    /// non-admin caller and any failed remote call all surface as InvalidPluginExecutionException.
    /// </summary>
    public class ProvisionNewDocuSignAccountRequestHandler : AbstractDocuSignRequestHandler, IDocuSignRequestHandler
    {
        public String GetJSONSerializedResponse (IPluginExecutionContext context, IOrganizationService service, ITracingService trace, List<DocuSignRequestPayloadParam> requestParameters)
        {
            // Step one - collect parameters submitted with request
            String strFirstName = null;
            // Each string parameter must be present and non-empty. A parameter that is present but
            // blank is rejected the same as one that is absent.
            if (!TryGetParam (requestParameters, "firstname", out strFirstName) || strFirstName.IsNullOrEmpty ())
                throw new InvalidPluginExecutionException ("Missing required 'firstname' parameter");
            String strLastName = null;
            if (!TryGetParam (requestParameters, "lastname", out strLastName) || strLastName.IsNullOrEmpty ())
                throw new InvalidPluginExecutionException ("Missing required 'lastname' parameter");
            String strEmail = null;
            if (!TryGetParam (requestParameters, "email", out strEmail) || strEmail.IsNullOrEmpty ())
                throw new InvalidPluginExecutionException ("Missing required 'email'parameter");
            String strPassword = null;
            if (!TryGetParam (requestParameters, "password", out strPassword) || strPassword.IsNullOrEmpty ())
                throw new InvalidPluginExecutionException ("Missing required 'password' parameter");
            // The value must parse as an integer. It is then checked against the known environment
            // option set values below, so any unrecognized integer is refused before any remote
            // call is made.
            int iEnvValue = -1;
            if (!TryGetParam (requestParameters, "environmentValue", out iEnvValue))
                throw new InvalidPluginExecutionException ("Missing required 'environmentValue' parameter (which is expected to be an integer corresponding to an environment option set value)");
            OptionSetValue envOSV = new OptionSetValue () { Value = iEnvValue };
            if (!Utilities.IsValidEnvironment (envOSV))
                throw new InvalidPluginExecutionException ("The new environment value " + iEnvValue + " is not recognized");
            // Step two - make sure the org doesn't already have a valid account config in place (no multitenant-esque account spin-up like with O365)
            DocuSignAccountConfigModel docusignAccountConfig = null;
            // Only the first config record is examined. An invalid one is kept in
            // docusignAccountConfig so that step seven overwrites it in place instead of creating
            // a second record.
            EntityCollection ec = service.GetAllDocuSignConfigurationEntities ();
            if (ec != null && !ec.Entities.IsNullOrEmpty ()) // Check for existing valid Account Config entity - nice to warn admin if the're about to overwrite an existing valid entity
            {
                docusignAccountConfig = new DocuSignAccountConfigModel (ec.Entities [0]);
                if (docusignAccountConfig != null && docusignAccountConfig.IsValid ())
                    throw new InvalidPluginExecutionException ("Detected a valid DocuSign account config entity - cannot provision new accounts while there is already a valid account config entity at this time");
            }
            // Step three - validate user making this request is a CRM administrator
            UserModel currentUserModel = service.GetUserById (context.UserId, true);
            // The admin check runs only after the config check. A non-admin caller in an org with
            // a valid config therefore sees the "already configured" error first.
            if (currentUserModel == null)
                throw new InvalidPluginExecutionException ("Failed to retrieve current CRM user data - please try again");
            if (!currentUserModel.HasAdminRole ())
                throw new InvalidPluginExecutionException ("Only CRM admins have permission to provision new DocuSign accounts");
            // Step four - retrieve provisioning info from DocuSign - note, we haven't authenticated yet since we don't have account-specific creds yet...
            DS.DocuSignEnv env = DocuSignConfiguration.GetEnvironmentFor (envOSV);
            // This call is made before any account-specific credentials exist, so it can only be
            // keyed by the integrator key.
            AccountProvisioningInfo provInfo = DS.GetProvisioningInfo ("YOUR_INTEGRATOR_KEY", env);
            if (provInfo == null)
                throw new InvalidPluginExecutionException ("Failed to retrieve provisioning info from DocuSign - please try your request again, or contact your system administrator if you continue to encounter this error");
            // Each provisioning field left empty by the response falls back to a fixed value. The
            // default plan id depends on whether the environment is DEMO.
            if (provInfo.distributorCode.IsNullOrEmpty ())
                provInfo.distributorCode = "YOUR_DISTRIBUTOR_CODE";
            if (provInfo.distributorPassword.IsNullOrEmpty ())
                provInfo.distributorPassword = "YOUR_DISTRIBUTOR_PASSWORD";
            if (provInfo.defaultPlanId.IsNullOrEmpty ())
                provInfo.defaultPlanId = (env == DS.DocuSignEnv.Demo ? "6d88c279-d478-4c59-8de4-0f2282ac53ed" : "8e68434d-d6f7-4bc9-85e0-ee78a597c8b0");
            // Step five - Build info object to make account request and make account request - account to be based off provisioning CRM identity - throw exception if we fail to acquire account-specific creds, because we need them for subsequent account config entity, and therefore, for this plugin
            String accountName = strFirstName + " " + strLastName;
            // When the org name is known, the account name becomes e.g. "Ann Lee Dynamics Org:
            // contoso". Without it, the name is just "Ann Lee".
            if (!context.OrganizationName.IsNullOrEmpty ())
                accountName += " Dynamics Org: " + context.OrganizationName;
            var response = DS.CreateAccount (env, accountName, strFirstName, strLastName, strPassword, strEmail, provInfo.distributorCode, provInfo.distributorPassword, provInfo.defaultPlanId);
            if (response == null)
                throw new InvalidPluginExecutionException ("Failed to retrieve an account response from DocuSign - please try your request again, or contact your system administrator if you continue to encounter this error");
            // Step six - build account config entity, use response data and strFirstName/strLastName/strEmail/strPassword - Note that accounts don't have user-specific fields yet - only org-specific fields
            String strEncryptionKey = null;
            String strEncryptedPassword = null;
            // Only the API password returned for the new account is encrypted and stored, together
            // with its key. The admin's login password is passed to CreateAccount but never saved.
            if (!Utilities.TryEncrypt (response.apiPassword, out strEncryptionKey, out strEncryptedPassword))
                throw new InvalidPluginExecutionException ("Failed to encrypt password  - please try your request again, or contact your system administrator if you continue to encounter this error");
            // An empty result here means the returned base url could not be used. The handler
            // stops before anything is written to CRM.
            String baseUrl = Utilities.ParseAndFormat (response.baseUrl);
            if (baseUrl.IsNullOrEmpty ())
                throw new InvalidPluginExecutionException ("Failed to parse DocuSign account base url '" + (response.baseUrl ?? "unknown url") + "' - please try your request again, or contact your system administrator if you continue to encounter this error");
            DocuSignAccountConfigModel newAccountEntity = new DocuSignAccountConfigModel (new Entity (DocuSignAccountConfigModel.LOGICAL_NAME)) {
                Name = accountName,
                DocuSignSystemSendAccountGuid = response.accountIdGuid,
                DocuSignSystemSendUserId = response.userId,
                DocuSignBaseUrl = baseUrl,
                DocuSignEmailBody = DocuSignAccountConfigModel.DEFAULT_EMAIL_MESSAGE,
                DocuSignEmailSubject = DocuSignAccountConfigModel.DEFAULT_EMAIL_SUBJECT,
                DocuSignEnvironmentOSV = envOSV,
                SignedNameFormat = SignedNameFormatEnum.Signed,
                LoginFirstName = strFirstName,
                LoginLastName = strLastName,
                LoginEmail = strEmail,
                DocuSignEncryptedAPIPassword = strEncryptedPassword,
                EncryptionKey = strEncryptionKey,
                ShouldPerformRemainingEnvelopeCheck = false,
                EnvelopeWarningThresholdPercentage = DocuSignAccountConfigModel.DEFAULT_ENVELOPE_WARNING_THRESHOLD_PERCENTAGE,
                CRMRefreshToken ="", // Sure we aren't set for authorization yet, but need to specify something or the docusign_account_config entity will throw exceptions.
                PartnersHostName = ConfigurationProperties.PartnerHostName,
                CRMHostname = ""

            };
            // Step seven - save config entity
            if (docusignAccountConfig != null && docusignAccountConfig.Id != Guid.Empty) // If we are completely overwriting the default organization's account config entity, then we need to specify the correct Id, or else we'll muck up a new guid we would create
            {
                // Reusing the id of the existing, invalid record turns this into a full overwrite
                // of that record. This keeps the org to one config entity.
                newAccountEntity.Id = docusignAccountConfig.Id;
                service.Update (newAccountEntity.UnderlyingEntity);
            }
            else
            {
                // The new id is copied back so that the JSON returned below carries it.
                newAccountEntity.Id = service.Create (newAccountEntity.UnderlyingEntity);
            }
            // Step eight - Serialize account configuration to JSON and return it - note that nobody will actually read it (UI should pass it back in an update call)
            return newAccountEntity.ToJson ();
        }
    }
}
