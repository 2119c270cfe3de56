/*
 * Links the calling CRM user to a DocuSign user and returns that link record as JSON.
 * GetJSONSerializedResponse returns a stored link at once if one exists; otherwise it gathers the
 * email, password, names and the account configuration's login credentials. With user provisioning
 * off, it looks up an existing DocuSign user by email and records it. With provisioning on, it
 * adds the user to the account; when that fails with USER_ALREADY_EXISTS_IN_ACCOUNT,
 * AbleToHandleAddMemberError looks the user up and records it instead. Other API errors come back
 * as the error's JSON rather than as an exception.
 */
using DocuSign.DSREST;
using DocuSign.EntityModels;
using DocuSign.Exceptions;
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;
using System.Text;

namespace DocuSign.LanbeRio.DocuSignRequestHandlers
{
    public class AddMemberToAccountRequestHandler : AbstractDocuSignRequestHandler, IDocuSignRequestHandler
    {
        /// <summary>
        /// Success yields a bracketed JSON array of DocuSignUserModel objects. An unhandled
        /// DocuSign API error yields the error's own JSON, not wrapped in brackets, so callers must
        /// accept both shapes. Missing inputs or data throw InvalidPluginExecutionException.
        /// </summary>
        public string GetJSONSerializedResponse(IPluginExecutionContext context, IOrganizationService service,
            ITracingService trace, List<DocuSignRequestPayloadParam> requestParameters)
        {
            if (context == null)
            {
                throw new InvalidPluginExecutionException(
                    "Cannot add member to account without an execution context");
            }
            if (service == null)
            {
                throw new InvalidPluginExecutionException(
                    "Cannot add member to account without an organization service");
            }
            if (trace == null)
            {
                throw new InvalidPluginExecutionException(
                    "Cannot add member to account without a tracing service");
            }
            // The calling user's record supplies the fallback email address and the required first
            // and last names.
            UserModel curUserModel = service.GetUserById(context.UserId, true);
            if (curUserModel == null)
            {
                throw new InvalidPluginExecutionException(
                    "Failed to retrieve info for crm user with id " + context.UserId.ToString());
            }
            DocuSignUserModel newUser = null;
            // An existing DocuSign user record for this CRM user ends the call early, so repeated
            // requests return the same link and create no duplicate record.
            if (service.DocuSignUserEntityExistsFor(curUserModel, out newUser))
            {
                return "[" + newUser.ToJson() + "]";
            }
            string strNewUsersEmail = null;
            // An absent or empty 'email' parameter falls back to the CRM user's own address; for
            // example, a request with email set to an empty string links the caller's own mailbox.
            if (!TryGetParam(requestParameters, "email", out strNewUsersEmail) || strNewUsersEmail.IsNullOrEmpty())
            {
                // fall back to the current user's email 
                strNewUsersEmail = curUserModel.GetEmailAddress();
            }
            // Checked after the fallback, since the CRM user may have no email either.
            if (strNewUsersEmail.IsNullOrEmpty())
            {
                throw new InvalidPluginExecutionException(
                    "Failed to retrieve email address of current user - please contact your system administrator");
            }
            string strNewUsersPassword = null;
            // The password is sent only by the provisioning branch. When none is supplied, one is
            // built from a fresh Guid's 36-character string plus a fixed 11-character suffix,
            // giving 47 characters.
            if (!TryGetParam(requestParameters, "password", out strNewUsersPassword) || strNewUsersPassword.IsNullOrEmpty())
            {
                // generate a random password and use this for the new user
                Guid randomGuid = Guid.NewGuid();
                const string specialCharStr = "Dyn4M1c5%@*";
                strNewUsersPassword = randomGuid.ToString() + specialCharStr;
            }
            // First and last names are required before the branch on provisioning, so a missing
            // name fails the request even when only a lookup follows.
            string strNewUsersFirstName = curUserModel.FirstName;
            if (strNewUsersFirstName.IsNullOrEmpty())
            {
                throw new InvalidPluginExecutionException(
                    "Failed to retrieve first-name of current user - please contact your system administrator");
            }
            string strNewUsersLastName = curUserModel.LastName;
            if (strNewUsersLastName.IsNullOrEmpty())
            {
                throw new InvalidPluginExecutionException(
                    "Failed to retrieve last-name of current user - please contact your system administrator");
            }
            DocuSignAccountConfigModel accountConfig = null;
            // The out parameter receives the configuration entity whose login email and encrypted
            // API password authenticate every DocuSign call below.
            if (!service.AlreadyHasValidDocuSignConfigurationEntity(out accountConfig))
            {
                throw new InvalidPluginExecutionException(
                    "Could not find a DocuSign account configuration - please contact your system administrator");
            }
            string strLoginEmail = accountConfig.LoginEmail;
            if (strLoginEmail.IsNullOrEmpty())
            {
                throw new InvalidPluginExecutionException(
                    "Failed to retrieve DocuSign account login - please contact your system administrator");
            }
            string strEncryptedLoginPW = accountConfig.DocuSignEncryptedAPIPassword;
            if (strEncryptedLoginPW.IsNullOrEmpty())
            {
                throw new InvalidPluginExecutionException(
                    "Failed to retrieve DocuSign account credentials - please contact your system administrator");
            }
            DS dsClient = new DS(accountConfig);
            // With provisioning off, nobody is added to the account: the email must already match
            // a DocuSign user, or the request fails.
            if (!accountConfig.UserProvisioningEnabled)
            {
                List<User> usersResults = dsClient.GetUsersFromEmail(strLoginEmail, strEncryptedLoginPW,
                    strNewUsersEmail);
                if (usersResults != null && usersResults.Count > 0)
                {
                    // Only the first match is used when several users share the email.
                    User queriedUser = usersResults[0];
                    StringBuilder sb = new StringBuilder();
                    // The record ties the DocuSign user id and name to the CRM user and to the
                    // account configuration.
                    DocuSignUserModel docuSignUser = new DocuSignUserModel(new Entity(DocuSignUserModel.LOGICAL_NAME))
                    {
                        DocuSignFullName = queriedUser.userName,
                        DocuSignId = queriedUser.userId,
                        DocuSignEmailId = strNewUsersEmail,
                        SystemUserRef = curUserModel.UnderlyingEntity.ToEntityReference(),
                        CrmUserId = curUserModel.Id.ToString(),
                        DocuSignAccountConfigRef = accountConfig.UnderlyingEntity.ToEntityReference()

                    };
                    // Create returns the new record's id, which is stored on the model before
                    // serializing so the returned JSON carries it.
                    docuSignUser.Id = service.Create(docuSignUser.UnderlyingEntity);  
                    sb.Append(docuSignUser.ToJson());
                    return "[" + sb.ToString() + "]";
                }
                else
                {
                    throw new InvalidPluginExecutionException("You do not have a DocuSign account.  Please contact your administrator.");
                }
            }
            else
            {
                AddUserResponse response = null;
                try
                {
                    response = dsClient.AddMemberToAccount(strLoginEmail, strEncryptedLoginPW, strNewUsersEmail, strNewUsersPassword,
                        strNewUsersFirstName, strNewUsersLastName, null, null);
                }
                catch (DocuSignException e)
                {
                    // ok, let's handle a few errors..
                    ResponseError originalDocuSignApiError = (e.OriginalError != null) ? e.OriginalError 
                        : new ResponseError { errorCode = "UNKNOWN", message = "An unknown DocuSign error occurred - please try again" };
                    DocuSignUserModel recoveredNewUser = null;
                    // Only a recovered link is wrapped as an array; any other error is returned,
                    // not thrown, so the plugin call itself completes without an exception.
                    if (AbleToHandleAddMemberError(service, originalDocuSignApiError, dsClient, accountConfig, strNewUsersEmail, curUserModel, out recoveredNewUser))
                    {
                        return "[" + recoveredNewUser.ToJson() + "]";
                    }
                    else
                    {
                        return originalDocuSignApiError.ToJson();
                    }

                }
                if (response == null)
                {
                    throw new InvalidPluginExecutionException(
                       "Failed to retrieve a response from DocuSign - please try your request again, or contact your system administrator if you continue to encounter this error");
                }
                StringBuilder sb = new StringBuilder();
                // Each returned user becomes a model joined into a comma-separated list; the comma
                // is added only after the first entry, so the array has no leading separator.
                foreach (ResponseUser rUser in response.newUsers)
                {
                    DocuSignUserModel docuSignUser = new DocuSignUserModel(new Entity(DocuSignUserModel.LOGICAL_NAME))
                    {
                        DocuSignFullName = rUser.userName,
                        DocuSignId = rUser.userId,
                        DocuSignEmailId = strNewUsersEmail,
                        SystemUserRef = curUserModel.UnderlyingEntity.ToEntityReference(),
                        CrmUserId = curUserModel.Id.ToString(),
                        DocuSignAccountConfigRef = accountConfig.UnderlyingEntity.ToEntityReference()
                    };
                    // A CRM record is created only when the response holds exactly one user; with
                    // several, the entries are serialized without being saved and carry no Id.
                    if(response.newUsers.Count == 1)
                    {
                        docuSignUser.Id = service.Create(docuSignUser.UnderlyingEntity);
                    }
                    if (sb.Length > 0)
                    {
                        sb.Append(",");
                    }
                    sb.Append(docuSignUser.ToJson());
                }
                // An empty newUsers list leaves the builder empty, which is treated as a failure
                // rather than returned as an empty array.
                if (sb.Length == 0)
                {
                    throw new InvalidPluginExecutionException(
                        "Failed to retrieve user info while trying to attach user " + strNewUsersEmail +
                        " to DocuSign account - please try again, or contact your system administrator if you continue to encounter this error");
                }
                return "[" + sb.ToString() + "]";
            }
        }

        /// <summary>
        /// Returns true, with newUser set and a link record created, only for error code
        /// USER_ALREADY_EXISTS_IN_ACCOUNT. Any null or empty argument, or any other code, returns
        /// false with newUser null. Inside the handled case, missing credentials or unusable lookup
        /// data throw instead of returning false.
        /// </summary>
        public bool AbleToHandleAddMemberError(IOrganizationService service, ResponseError addMemberAPIError, DS ds, DocuSignAccountConfigModel docuSignAccountConfig, string strNewUsersEmail, UserModel currentCRMUser, out DocuSignUserModel newUser)
        {
            // assume we can't handle it initially 
            newUser = null;
            if (service == null)
            {
                return false;
            }
            if (addMemberAPIError == null || addMemberAPIError.errorCode.IsNullOrEmpty())
            {
                return false;
            }
            if (ds == null)
            {
                return false;
            }
            if(docuSignAccountConfig == null)
            {
                return false;
            }
            if (strNewUsersEmail.IsNullOrEmpty())
            {
                return false;
            }
            if (currentCRMUser == null || currentCRMUser.Id == Guid.Empty)
            {
                return false;
            }

            // The add failed because the email already belongs to the account, so the existing
            // DocuSign user is looked up by email and linked rather than reported.
            if (addMemberAPIError.errorCode == "USER_ALREADY_EXISTS_IN_ACCOUNT")
            {
                // no sense in bothering the user - let's handle this scenario 

                string strLoginEmail = docuSignAccountConfig.LoginEmail;
                if (strLoginEmail.IsNullOrEmpty())
                {
                    throw new InvalidPluginExecutionException("Failed to retrieve DocuSign account login - please contact your system administrator");
                }
                string strEncryptedLoginPW = docuSignAccountConfig.DocuSignEncryptedAPIPassword;
                if (strEncryptedLoginPW.IsNullOrEmpty())
                {
                    throw new InvalidPluginExecutionException(
                        "Failed to retrieve DocuSign account credentials - please contact your system administrator");
                }
                List<User> queriedUsers = ds.GetUsersFromEmail(strLoginEmail, strEncryptedLoginPW, strNewUsersEmail);
                // A USER_ALREADY_EXISTS_IN_ACCOUNT error followed by no lookup match cannot be
                // resolved, so this throws rather than letting the caller see the original error.
                if (queriedUsers.IsNullOrEmpty())
                {
                    throw new InvalidPluginExecutionException("Failed to retrieve account user " + strNewUsersEmail + " after adding user to system-send account failed with USER_ALREADY_EXISTS_IN_ACCOUNT failure - please contact your system administrator");
                }
                User queriedUser = queriedUsers[0];
                // Id and name are required here because they become the stored record's DocuSignId
                // and DocuSignFullName.
                if (queriedUser.userId.IsNullOrEmpty())
                {
                    throw new InvalidPluginExecutionException("Encountered missing user id field in DocuSign user data for " + strNewUsersEmail + " after adding user to system-send account failed");
                }
                if (queriedUser.userName.IsNullOrEmpty())
                {
                    throw new InvalidPluginExecutionException("Encountered missing user name field in DocuSign user data for " + strNewUsersEmail + " after adding user to system-send account failed");
                }
                newUser = new DocuSignUserModel(new Entity(DocuSignUserModel.LOGICAL_NAME))
                {
                    DocuSignFullName = queriedUser.userName,
                    DocuSignId = queriedUser.userId,
                    DocuSignEmailId = strNewUsersEmail,
                    SystemUserRef = currentCRMUser.UnderlyingEntity.ToEntityReference(),
                    CrmUserId = currentCRMUser.Id.ToString()
                };
                // The created id is stored on the model so that the caller's recoveredNewUser JSON
                // includes it.
                newUser.Id = service.Create(newUser.UnderlyingEntity);
                return true;
            }
            return false;
        }
    }

}
