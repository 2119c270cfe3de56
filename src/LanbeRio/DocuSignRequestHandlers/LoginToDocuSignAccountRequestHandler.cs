/*
 * Connects CRM to a DocuSign account and saves the connection as the account configuration record.
 * It reads email, password, accountGuid and an integer environment value from the request and
 * checks the environment. DS.GetLoginAccounts then lists the accounts for those credentials, and
 * the one whose accountIdGuid matches the chosen GUID is selected. That account must have no
 * missing SOBO settings, no valid configuration may already exist, and the caller must hold the
 * CRM admin role. The API password from the login response is encrypted and the base URL
 * normalized; the new configuration then overwrites an existing invalid record or is created, and
 * is returned as JSON.
 */
using DocuSign.DSREST;
using DocuSign.EntityModels;
using Microsoft.Xrm.Sdk;
using System.Collections.Generic;
using System;
using System.Linq;

namespace DocuSign.LanbeRio.DocuSignRequestHandlers
{
    public class LoginToDocuSignAccountRequestHandler : AbstractDocuSignRequestHandler, IDocuSignRequestHandler
    {
        //on json return, throw exception rather than sending null return 
        public string GetJSONSerializedResponse(IPluginExecutionContext context, IOrganizationService service, ITracingService trace, List<DocuSignRequestPayloadParam> requestParameters)
        {
            //extract request params
            string email = null;
            // Email, password and accountGuid must be present and non-empty; the environment value
            // only has to be present as an integer.
            if (!TryGetParam(requestParameters, "email", out email) || email.IsNullOrEmpty())
            {
                throw new InvalidPluginExecutionException("Missing required 'email' parameter");
            }

            string password = null;
            if (!TryGetParam(requestParameters, "password", out password) || password.IsNullOrEmpty())
            {
                throw new InvalidPluginExecutionException("Missing required 'password' parameter");
            }

            string strUserSelectedDocuSignAccountGuid = null;
            if (!TryGetParam(requestParameters, "accountGuid", out strUserSelectedDocuSignAccountGuid) || strUserSelectedDocuSignAccountGuid.IsNullOrEmpty())
            {
                throw new InvalidPluginExecutionException("Missing required 'accountGuid' parameter");
            }

            // -1 is only a starting value; it is replaced when the parameter is found, and
            // otherwise the request stops.
            int environmentValue = -1;

            if (!TryGetParam(requestParameters, "environmentValue", out environmentValue))
            {
                throw new InvalidPluginExecutionException("Missing required 'environmentValue' parameter (which is expected to be an integer corresponding to an environment option set value)");
            }

            OptionSetValue environmentOSV = new OptionSetValue()
            {
                Value = environmentValue
            };
            // The integer is wrapped in an OptionSetValue because the validity check and the
            // environment mapping both take one. The same OptionSetValue is later stored on the
            // new configuration.
            if (!Utilities.IsValidEnvironment(environmentOSV))
            {
                throw new InvalidPluginExecutionException("The environment value " + environmentValue + " is not recognized");
            }

            //convert OSV to custom kenum
            DS.DocuSignEnv environment = DocuSignConfiguration.GetEnvironmentFor(environmentOSV);

            //login to docusign - get logins list for user
            LoginAccountList logins = DS.GetLoginAccounts(email, password, environment);

            //if we were not able to connect to DocuSign, stop and return an error
            if (logins == null || logins.loginAccounts.IsNullOrEmpty())
            {
                // A null result and an empty account list are treated alike, as credentials that
                // found no account.
                throw new InvalidPluginExecutionException("Did not find any DocuSign accounts for that username and/or password - please try again");
            }

            //if account chosen by user is not found in our new list
            LoginAccount newlyConnectedAccount = logins.loginAccounts.Find(account => account.accountIdGuid == strUserSelectedDocuSignAccountGuid);
            // Only the account whose accountIdGuid equals the requested value is used; any other
            // accounts under the same login are ignored.
            if (newlyConnectedAccount == null)
            {
                throw new InvalidPluginExecutionException("The selected account could not be found for " + email + " - please try again");
            }

            //Add check if SOBO is missing

            List<string> missingSettings = newlyConnectedAccount.GetMissingSOBOAccountSettings();
            // Any missing SOBO settings are listed, separated by commas, in the error message.
            if (!missingSettings.IsNullOrEmpty())
            {
                throw new InvalidPluginExecutionException("The selected account is missing the following required settings: " + string.Join(",", missingSettings));
            }

            //check for existing configuration
            DocuSignAccountConfigModel existingConfigurationModel = null;
            EntityCollection existingConfiguration = service.GetAllDocuSignConfigurationEntities();
            // Only the first configuration record is inspected. A valid one blocks the login,
            // while an invalid one is kept so its id can be reused below.
            if (existingConfiguration != null && !existingConfiguration.Entities.IsNullOrEmpty())
            {
                existingConfigurationModel = new DocuSignAccountConfigModel(existingConfiguration.Entities[0]);
                if (existingConfigurationModel.IsValid())
                {
                    throw new InvalidPluginExecutionException("Detected a valid DocuSign account config entity - cannot log-in to a new DocuSign account while there is already a valid account config entity");
                }
            }

            //get crm user 
            UserModel currentCrmUser = service.GetUserById(context.UserId, true);
            if (currentCrmUser == null)
            {
                throw new InvalidPluginExecutionException("Failed to retrieve current CRM user data - please try again");
            }
            // Only users for whom HasAdminRole returns true may save a new configuration.
            if (!currentCrmUser.HasAdminRole())
            {
                throw new InvalidPluginExecutionException("Only CRM admins have permission to provision new DocuSign accounts");
            }

            //encrypt the password
            string encryptionKey = null;
            string encryptedPassword = null;
            // The value encrypted and stored is logins.apiPassword from the login response, not
            // the password parameter. The generated key is stored with it in EncryptionKey.
            if (!Utilities.TryEncrypt(logins.apiPassword, out encryptionKey, out encryptedPassword))
            {
                throw new InvalidPluginExecutionException("Failed to encrypt password  - please try your request again, or contact your system administrator if you continue to encounter this error");
            }

            //get base URL in proper form (https://xyz.pqr.com)
            string baseUrl = Utilities.ParseAndFormat(newlyConnectedAccount.baseUrl);
            // An empty result from ParseAndFormat stops the request; the error shows the raw URL,
            // or "unknown url" when it is null.
            if (baseUrl.IsNullOrEmpty())
            {
                throw new InvalidPluginExecutionException("Failed to parse DocuSign account base url '" + (newlyConnectedAccount.baseUrl ?? "unknown url") + "' - please try your request again, or contact your system administrator if you continue to encounter this error");
            }


            //create the new DocuSign Account model
            DocuSignAccountConfigModel newConfigurationModel = new DocuSignAccountConfigModel(new Entity(DocuSignAccountConfigModel.LOGICAL_NAME))
            {
                Name = newlyConnectedAccount.name,
                DocuSignSystemSendAccountGuid = newlyConnectedAccount.accountIdGuid,
                DocuSignSystemSendUserId = newlyConnectedAccount.userId,
                DocuSignBaseUrl = baseUrl,
                DocuSignEmailBody = DocuSignAccountConfigModel.DEFAULT_EMAIL_MESSAGE,
                DocuSignEmailSubject = DocuSignAccountConfigModel.DEFAULT_EMAIL_SUBJECT,
                DocuSignEnvironmentOSV = environmentOSV,
                SignedNameFormat = SignedNameFormatEnum.Signed,
                LoginFirstName = currentCrmUser.FirstName,
                LoginLastName = currentCrmUser.LastName,
                LoginEmail = email,
                DocuSignEncryptedAPIPassword = encryptedPassword,
                EncryptionKey = encryptionKey,
                ShouldPerformRemainingEnvelopeCheck = false,
                EnvelopeWarningThresholdPercentage = DocuSignAccountConfigModel.DEFAULT_ENVELOPE_WARNING_THRESHOLD_PERCENTAGE,
                CRMRefreshToken = "",
                PartnersHostName = ConfigurationProperties.PartnerHostName,
                CRMHostname = ""
            };

            //if there is an existing DocuSign Account, inject the existing ID into the new account
            if (existingConfigurationModel != null && existingConfigurationModel.Id != Guid.Empty)
            {
                // Reusing the invalid record's id makes Update overwrite that record in place
                // instead of adding a second configuration.
                newConfigurationModel.Id = existingConfigurationModel.Id;
                service.Update(newConfigurationModel.UnderlyingEntity);
            }
            else
            {
                // Create returns the new record's id, which is set on the model before ToJson is
                // called.
                newConfigurationModel.Id = service.Create(newConfigurationModel.UnderlyingEntity);
            }

            //return the new docusign entity as JSON
            return newConfigurationModel.ToJson();
        }
    }
}
