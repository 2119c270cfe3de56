/*
 * Wraps a set of DocuSign REST API calls: each method makes a new WebClientWrapper, puts a JSON
 * credential object from BuildDSHeader into the X-DocuSign-Authentication header, calls one URL,
 * and moves request and response bodies through DataContractJsonSerializer. The static methods
 * (provisioning, account creation, login lookup) need no instance; they get a host root from
 * ENV_TO_URL_MAP and append the /restapi/v2 path themselves. Instance methods rely on the account
 * id, base account URL and Crypto object set up by the constructor, and decrypt the caller's
 * encrypted API password on every call before building the header. Failures are handled in several
 * ways: some methods rethrow a WebException's response body inside a new Exception, some parse it
 * into a ResponseError, and the rest let it propagate.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Runtime.Serialization.Json;
using DocuSign.EntityModels;
using System.Security.Cryptography;
using DocuSign.Integrations.Encryption;
using System.Security.Cryptography.X509Certificates;
using DocuSign.Exceptions;

namespace DocuSign.DSREST
{
    /// <summary>
    /// Can only be built through the constructor that takes an account config model, because the
    /// parameterless constructor is private, so instance methods always find account id, base URL
    /// and encryption set.
    /// </summary>
    public class DS
    {
        #region Helper Classes/Constructors/Constants

        /// <summary>
        /// Sent as the IntegratorKey value in every authentication header this class builds, both
        /// static and instance calls.
        /// </summary>
        public const string MSDynamicsIntegratorKey = "YOUR-INTEGRATOR-KEY"; 

        /// <summary>
        /// Maps each environment to a host root with no API path; only the static methods use it,
        /// while instance methods use the base URL from the account config. NotSet resolves to the
        /// same root as Production.
        /// </summary>
        public static readonly Dictionary<DocuSignEnv, string> ENV_TO_URL_MAP = new Dictionary<DocuSignEnv, string>
        {
            { DocuSignEnv.Production, "https://www.docusign.net" },
            { DocuSignEnv.Demo, "https://demo.docusign.net" },
            { DocuSignEnv.Stage, "https://wwwstage.docusign.net" },
            { DocuSignEnv.NA2, "https://na2.docusign.net" },
            { DocuSignEnv.EU1, "https://eu1.docusign.net" },
            { DocuSignEnv.EU, "https://eu.docusign.net" },
            { DocuSignEnv.Preview, "https://preview.docusign.net" },
            { DocuSignEnv.Test, "https://test.docusign.net" },
            { DocuSignEnv.NotSet, "https://www.docusign.net" }

        };

        public enum DocuSignEnv
        {
            Production,
            Demo,
            Stage,
            NA2,
            EU1,
            Preview,
            Test,
            NotSet,
            EU  // Keep this entry at the end.
        };
        
        // api-specific properties
        protected string _baseAccountUrl;
        /// <summary>
        /// Inserted into every instance request path as /accounts/{id}, and also sent as accountId
        /// in the body when adding users.
        /// </summary>
        protected string _accountId;
        /// <summary>
        /// Used only to initialise _encryption in the constructor.
        /// </summary>
        protected string _encryptionKey;
        /// <summary>
        /// Decrypts the encrypted API passwords that callers pass into the instance methods, just
        /// before each authentication header is built.
        /// </summary>
        protected Crypto _encryption;

        // default constructor no-oped
        private DS() { }

        /// <summary>
        /// Copies three values from the config and then initialises AES-based decryption with the
        /// key. It throws on a null config, on any empty value, or when Init fails; that last case
        /// keeps the original exception as the inner exception.
        /// </summary>
        public DS(DocuSignAccountConfigModel dsAccountConfig)
        {
            if (dsAccountConfig == null)
                throw new Exception("Cannot create DS objects without an account config model");

            _accountId = dsAccountConfig.DocuSignSystemSendAccountGuid;
            _baseAccountUrl = dsAccountConfig.DocuSignBaseUrl;
            _encryptionKey = dsAccountConfig.EncryptionKey;

            // The checks run before Crypto is created, so a config that lacks values never reaches
            // encryption setup.
            if(_accountId.IsNullOrEmpty() || _baseAccountUrl.IsNullOrEmpty() || _encryptionKey.IsNullOrEmpty())
                throw new Exception("Cannot interact with DocuSign REST APIs without a valid DocuSign account configuration");

            _encryption = new Crypto(new AesManaged());
            try { _encryption.Init(_encryptionKey); }
            catch(Exception e) { throw new Exception("Incomplete DocuSign Configuration Entity - Encryption could not be initialized", e); }
        }
        
        public static string GetDSEnvironmentUrl(DocuSignEnv env)
        {
            if(!ENV_TO_URL_MAP.ContainsKey(env))
                return ENV_TO_URL_MAP[DocuSignEnv.Production];
            return ENV_TO_URL_MAP[env];
        }

        /// <summary>
        /// Builds the header JSON by concatenation, with each value escaped as a JSON string
        /// literal by ToJsonString. For example, ("a", "b", "k") gives
        /// {"Username":"a","Password":"b","IntegratorKey":"k"}. The SendOnBehalfOf member is added
        /// only when sobo is non-empty, so passing "" and passing null give the same header.
        /// </summary>
        public static string BuildDSHeader(string username, string password, string integratorKey, string sobo = "")
        {
            return "{\"Username\":" + ToJsonString(username) + ",\"Password\":" + ToJsonString(password) + ",\"IntegratorKey\":" + ToJsonString(integratorKey)
                            + (string.IsNullOrEmpty(sobo) ? string.Empty : ",\"SendOnBehalfOf\":" + ToJsonString(sobo)) + "}";
        }

        /// <summary>
        /// Returns the value as a complete JSON string literal, with surrounding quotes and with
        /// embedded quotes and backslashes escaped; for example, a"b becomes "a\"b". A null value
        /// is written as an empty literal, "".
        /// </summary>
        private static string ToJsonString(string value)
        {
            var serializer = new DataContractJsonSerializer(typeof(string));
            using (var ms = new MemoryStream())
            {
                serializer.WriteObject(ms, value ?? string.Empty);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }
        #endregion

        /// <summary>
        /// Uses no user credentials: the header carries blank username and password with the
        /// integrator key, and the caller's app token goes in its own header. A GET goes to the
        /// environment root plus /restapi/v2/accounts/provisioning.
        /// </summary>
        public static AccountProvisioningInfo GetProvisioningInfo(string appToken, DocuSignEnv environment)
        {
            if (string.IsNullOrEmpty(appToken))
                throw new Exception("Cannot get provisioning info from DocuSign without an app token");

            // The mapping never returns an empty string, because unknown values fall back to
            // Production; the check below therefore only guards against an empty URL stored in the
            // map.
            string strEnvironmentUrl = GetDSEnvironmentUrl(environment);
            if (string.IsNullOrEmpty(strEnvironmentUrl))
                throw new Exception("Could not map environment '" + environment + "' to a docusign service url - failed to retrieve docusign provisioning info");


            //Set the base URL and headers for the Provisioning API request
            WebClientWrapper wc = new WebClientWrapper();
            strEnvironmentUrl = string.Format("{0}/restapi/v2/accounts/provisioning", strEnvironmentUrl);
            wc.AddHeader("X-DocuSign-Authentication", BuildDSHeader("", "", MSDynamicsIntegratorKey, ""));
            wc.AddHeader("X-DocuSign-AppToken", appToken);

            //Call the rest api
            try
            {
                string strResult = wc.DownloadString(strEnvironmentUrl);
                wc.ClearHeaders();

                //Parse the response into a csharp object
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(AccountProvisioningInfo));
                AccountProvisioningInfo ret = null;

                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(strResult)))
                {
                    // A body that is not valid JSON for this type throws from ReadObject; that
                    // exception is not a WebException, so it passes through the handler below
                    // unchanged.
                    ret = (AccountProvisioningInfo)serializer.ReadObject(ms);
                }

                return ret;
            }
            catch (WebException ex)
            {
                // On a WebException, the service's error body is read and rethrown with the
                // request URI. Each "=" in the URI becomes "eq" in the message text. One without a
                // response (a timeout or a connection failure) is rethrown as it is.
                if (ex.Response == null) throw;
                using (var stream = ex.Response.GetResponseStream())
                using (var reader = new StreamReader(stream))
                {
                    var result = reader.ReadToEnd();
                    throw new Exception(string.Format("Uri: {0} - Error: {1}", ex.Response.ResponseUri.ToString().Replace("=","eq"), result));
                }

            }
        }

        /// <summary>
        /// Checks all eight strings for emptiness before any network work, then POSTs a
        /// CreateAccountRequest to the environment's /restapi/v2/accounts and returns the parsed
        /// response. There is no WebException handler here, so HTTP failures reach the caller as
        /// they are.
        /// </summary>
        public static CreateAccountResponse CreateAccount( DocuSignEnv environment, string strNewAccountName, string strNewMemberFirstName, string strNewMemberLastName, string strNewMemberDecryptedPassword,
                                        string strNewMemberEmailAddress, string strDistributorCode, string strDistributorPassword, string strDistributorDefaultPlanID)
        {
            //Validate parameters
            if(string.IsNullOrEmpty(strNewAccountName))
                throw new Exception("Cannot create new docusign account without an account name");
            if(string.IsNullOrEmpty(strNewMemberFirstName))
                throw new Exception("Cannot create new docusign account without a new member first name");
            if(string.IsNullOrEmpty(strNewMemberLastName))
                throw new Exception("Cannot create new docusign account without a new member last name");
            if(string.IsNullOrEmpty(strNewMemberDecryptedPassword))
                throw new Exception("Cannot create new docusign account without a new member password");
            if(string.IsNullOrEmpty(strNewMemberEmailAddress))
                throw new Exception("Cannot create new docusign account without a new member email address");
            if(string.IsNullOrEmpty(strDistributorCode))
                throw new Exception("Cannot create new docusign account without a distributor code");
            if(string.IsNullOrEmpty(strDistributorPassword))
                throw new Exception("Cannot create new docusign account without a distributor password");
            if(string.IsNullOrEmpty(strDistributorDefaultPlanID))
                throw new Exception("Cannot create new docusign account without a distributor plan ID");

            //Set the base URL and header for the Provisioning API request
            string strEnvironmentUrl = GetDSEnvironmentUrl(environment);

            if(string.IsNullOrEmpty(strEnvironmentUrl))
                throw new Exception("Could not map environment enum to a docusign service url - failed to create docusign account");

            WebClientWrapper wc = new WebClientWrapper();
            wc.AddHeader("X-DocuSign-Authentication", BuildDSHeader("", "", MSDynamicsIntegratorKey, ""));
            // Unlike the provisioning call, the URL is formatted after the header is added; the
            // order does not matter because nothing is sent until UploadString.
            strEnvironmentUrl = string.Format("{0}/restapi/v2/accounts", strEnvironmentUrl);

            // The initial user's userName joins first and last name with one space, so "Ann" and
            // "Lee" become "Ann Lee". The user gets four settings, all set to "true", and the plan
            // and referral blocks carry fixed values apart from the plan id.
            var newAccountRequest = new CreateAccountRequest
            {
                accountName = strNewAccountName,
                distributorCode = strDistributorCode,
                distributorPassword = strDistributorPassword,
                initialUser = new NewUser
                {
                    email = strNewMemberEmailAddress,
                    firstName = strNewMemberFirstName,
                    lastName = strNewMemberLastName,
                    password = strNewMemberDecryptedPassword,
                    userName = strNewMemberFirstName + " " + strNewMemberLastName,
                    userSettings = new List<UserSetting>
                    {
                        new UserSetting{ name = "canSendEnvelope", value = "true"},
                        new UserSetting{ name = "canSendAPIRequests", value = "true"},
                        new UserSetting{ name = "apiAccountWideAccess", value = "true"},
                        new UserSetting{ name = "allowSendOnBehalfOf", value = "true"}
                    }
                },
                planInformation = new PlanInformation { planId = strDistributorDefaultPlanID },
                referralInformation = new ReferralInformation { provider = "MSDynamics2013", socialId = "MSDynamics2013", userName = "MSDynamics2013" }
            };

            string strRequestPost;
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(CreateAccountRequest));
            using (var ms = new MemoryStream())
            {
                serializer.WriteObject(ms, newAccountRequest);
                strRequestPost = Encoding.UTF8.GetString(ms.ToArray());
            }

            // Serialization failures normally throw; this check turns an empty serializer output
            // into a readable error instead of posting an empty body.
            if (string.IsNullOrEmpty(strRequestPost))
                throw new Exception("Failed to serializer account request - please try again, or contact your system administrator if you continue to encounter this error");

            //Call the rest api
            string strResult = wc.UploadString(strEnvironmentUrl, strRequestPost);

            // An empty response is rejected before parsing, because deserializing an empty stream
            // would fail with a less specific serialization error.
            if (string.IsNullOrEmpty(strResult))
                throw new Exception("Failed to post new account to DocuSign - please try again, or contact your system administrator if you continue to encounter this error");

            //Deserialize the response into a csharp object
            serializer = new DataContractJsonSerializer(typeof(CreateAccountResponse));
            CreateAccountResponse ret;

            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(strResult)))
            {
                ret = (CreateAccountResponse)serializer.ReadObject(ms);
            }

            // A null result is reported separately from a parse exception, which would propagate
            // from ReadObject on its own.
            if (ret == null)
                throw new Exception("Failed to deserialize response from DocuSign - please try your request again, or contact your system administrator if you continue to encounter this error");

            //Finally, return the deserialized object
            return ret;
        }

        /// <summary>
        /// Lists every user of the configured account with additional_info=true and filters the
        /// list locally. It keeps users whose status is not "closed" and whose email equals the
        /// given one, ignoring case in both comparisons. It returns null, never an empty list, for
        /// an empty body, a missing or empty user list, or no match, so callers must test for null.
        /// </summary>
        public List<User> GetUsersFromEmail(string strSystemSendAccountEmail, string strSystemSendAccountEncryptedAPIPassword, string email)
        {
            // set up the url and headers for the Users API request
            var wc = new WebClientWrapper();
            // Decryption runs outside the try block, so a failure there propagates directly
            // instead of going through the WebException handling below.
            wc.AddHeader("X-DocuSign-Authentication", 
                         BuildDSHeader(strSystemSendAccountEmail, this._encryption.Decrypt(strSystemSendAccountEncryptedAPIPassword), 
                                       MSDynamicsIntegratorKey, ""));
            
            // call the ds rest api
            try
            {
                string strUrl = string.Format("{0}/accounts/{1}/users?additional_info=true", this._baseAccountUrl, 
                                              this._accountId);
                string strResult = wc.DownloadString(strUrl);
                if (strResult.IsNullOrEmpty())
                    return null;
                
                // parse the response into a csharp object
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof (UserList));
                UserList ret = null;
                using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(strResult)))
                {
                    ret = (UserList) serializer.ReadObject(ms);
                }
                if (ret == null || ret.users == null || ret.users.Count <= 0)
                    return null;

                var matchingUsers = ret.users
                          .Where(u => !String.Equals(u.userStatus, "closed", StringComparison.InvariantCultureIgnoreCase) &&
                                       String.Equals(u.email, email, StringComparison.InvariantCultureIgnoreCase))
                          .ToList();
                return matchingUsers.IsNullOrEmpty() ? null : matchingUsers;
            }
            catch (WebException ex)
            {
                if (ex.Response == null) throw;
                using (Stream stream = ex.Response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream))
                {
                    string result = reader.ReadToEnd();
                    // The message has the same content as in the static methods but a different
                    // layout, with line breaks before the URI and the error body.
                    throw new Exception(string.Format("\r\nUri: {0} \r\n:Error{1}", ex.Response.ResponseUri.ToString().Replace("=","eq"), result));
                }
            }
        }

        /// <summary>
        /// Returns a new GUID string on each call, so the four answers set below all differ. This
        /// code neither returns nor stores them, and the questions tell the user to contact an
        /// administrator instead.
        /// </summary>
        private string GenerateRandomSecurityAnswer()
        {
            return System.Guid.NewGuid().ToString();
        }
        
        /// <summary>
        /// Adds one user to the configured account with a POST to /accounts/{id}/users and checks
        /// the response in two stages. A parsed response that reports an API error becomes a
        /// DocuSignException. A WebException whose body parses as a ResponseError also becomes a
        /// DocuSignException, and any other WebException is rethrown.
        /// </summary>
        public AddUserResponse AddMemberToAccount(string strSystemSendAccountEmail, string strSystemSendAccountEncryptedAPIPassword,
                                                  string strNewUsersEmail, string strNewUsersPassword, string strNewUsersFirstName, string strNewUsersLastName, 
                                                  string strAdminFirstName = null, string strAdminLastName = null)
        {
            // Input validation
            if (strSystemSendAccountEmail.IsNullOrEmpty())
                throw new Exception("Cannot add members to account without a system send user email");
            if (strSystemSendAccountEncryptedAPIPassword.IsNullOrEmpty())
                throw new Exception("Cannot add members to account without an encrypted api password");
            if (strNewUsersEmail.IsNullOrEmpty())
                throw new Exception("Cannot add members to account without a new user email");
            if(strNewUsersPassword.IsNullOrEmpty())
                throw new Exception("Cannot add members to account without a new user password");
            if(strNewUsersFirstName.IsNullOrEmpty())
                throw new Exception("Cannot add members to account without a new user firstname");
            if(strNewUsersLastName.IsNullOrEmpty())
                throw new Exception("Cannot add members to account without a new user lastname");

            // set up the url and headers for the Users API request
            WebClientWrapper wc = new WebClientWrapper();
            // The decrypted password only goes into the header and is not kept on the instance.
            wc.AddHeader("X-DocuSign-Authentication", BuildDSHeader(strSystemSendAccountEmail, _encryption.Decrypt(strSystemSendAccountEncryptedAPIPassword), MSDynamicsIntegratorKey, ""));
            string strUrl = string.Format("{0}/accounts/{1}/users", this._baseAccountUrl, this._accountId);
            
            // The account id is sent in the body as well as in the URL path, and the request holds
            // exactly one new user with two settings enabled.
            var newAddUserRequest = new AddUserRequest
            {
                accountId = this._accountId,
                newUsers = new List<NewUser>
                {
                    new NewUser
                    {
                        email = strNewUsersEmail,
                        firstName = strNewUsersFirstName,
                        lastName = strNewUsersLastName,
                        userName = strNewUsersFirstName + " " + strNewUsersLastName, 
                        password = strNewUsersPassword,
                        forgottenPasswordInfo = new ForgottenPasswordInfo
                        {
                            forgottenPasswordAnswer1 = GenerateRandomSecurityAnswer(), 
                            forgottenPasswordAnswer2 = GenerateRandomSecurityAnswer(),
                            forgottenPasswordAnswer3 = GenerateRandomSecurityAnswer(), 
                            forgottenPasswordAnswer4 = GenerateRandomSecurityAnswer(),
                            forgottenPasswordQuestion1 = "Activated by Dynamics. Contact your DocuSign admin for reset 1.", 
                            forgottenPasswordQuestion2 = "Activated by Dynamics. Contact your DocuSign admin for reset 2.",
                            forgottenPasswordQuestion3 = "Activated by Dynamics. Contact your DocuSign admin for reset 3.", 
                            forgottenPasswordQuestion4 = "Activated by Dynamics. Contact your DocuSign admin for reset 4."
                        },
                        userSettings = new List<UserSetting>
                        {
                            new UserSetting{ name = "canSendEnvelope", value = "true"},
                            new UserSetting{ name = "allowSendOnBehalfOf", value = "true"}
                        }
                    }
                }
            };

            string strRequestPost;
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof (AddUserRequest));
            using (var ms = new MemoryStream())
            {
                serializer.WriteObject(ms, newAddUserRequest);
                strRequestPost = Encoding.UTF8.GetString(ms.ToArray());
            }

            //Call the rest api
            try
            {
                var responseString = wc.UploadString(strUrl, strRequestPost);
                if (responseString.IsNullOrEmpty())
                    throw new Exception("Failed to retrieve a response from DocuSign");

                //Parse the response into a csharp object
                AddUserResponse ret = null;
                serializer = new DataContractJsonSerializer(typeof (AddUserResponse));
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(responseString)))
                {
                    ret = (AddUserResponse) serializer.ReadObject(ms);
                }

                if (ret == null)
                    throw new Exception("Failed to deserialize DocuSign response from JSON");

                ResponseError error = null;
                // The status code from the call is passed in as well, so the response type can
                // judge errors reported in the body, not only a failed HTTP status; the first
                // error found is reported through the out parameter.
                if (ret.ContainsAtLeastOneAPIError(wc.StatusCode, out error))
                    throw new DocuSignException("Encountered the following error: " + error.message, error.errorCode, error);

                return ret;
            }
            catch(WebException webEx)
            {
                ResponseError error = null;
                // When parsing fails, the response stream has already been read by the helper, so
                // the rethrown exception's response body can no longer be read again.
                if (AbleToParseExceptionToResponseError(webEx, out error))
                    throw new DocuSignException(error.message, error.errorCode, error);
                throw webEx;
            }
        }

        /// <summary>
        /// Reads the WebException's response body and tries to deserialize it as a ResponseError.
        /// Every exception raised while reading or parsing is swallowed. It returns true only when
        /// a non-null ResponseError was produced; the result is false when there is no exception or
        /// response, the body is empty, or the body is not parseable JSON.
        /// </summary>
        protected bool AbleToParseExceptionToResponseError(WebException ex, out ResponseError resultingError)
        {
            resultingError = null;
            bool bReturn = false;
            
            if (ex == null || ex.Response == null)
                return bReturn;

            try
            {
                string strErrorJSON = null;
                // The StreamReader is disposed after ReadToEnd, which also disposes the response
                // stream, so the body can be read only once.
                using (var stream = new StreamReader(ex.Response.GetResponseStream()))
                    strErrorJSON = stream.ReadToEnd();

                if (!strErrorJSON.IsNullOrEmpty())
                {
                    var serializer = new DataContractJsonSerializer(typeof (ResponseError));
                    using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(strErrorJSON)))
                        resultingError = (ResponseError) serializer.ReadObject(ms);
                }
            }
            catch (Exception)
            {
                /* No-op: fail to return value for bReturn - means we were unable to parse the exception */
            }

            return (resultingError != null);
        }

        /// <summary>
        /// Takes a plain-text password rather than an encrypted one, since it is static and has no
        /// Crypto instance. It GETs login_information with flags asking for the API password,
        /// account id GUIDs and all login settings.
        /// </summary>
        public static LoginAccountList GetLoginAccounts(string username, string password, DocuSignEnv env)
        {
            WebClientWrapper webClient = new WebClientWrapper();
            webClient.AddHeader("X-DocuSign-Authentication", BuildDSHeader(username, password, MSDynamicsIntegratorKey, ""));

            //Call the rest api
            try
            {
                string strUrl = string.Format("{0}/restapi/v2/login_information?api_password=true&include_account_id_guid=true&login_settings=all",
                                    GetDSEnvironmentUrl(env));

                string strResult = webClient.DownloadString(strUrl);

                //Parse the response into a csharp object
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(LoginAccountList));
                LoginAccountList ret = null;

                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(strResult)))
                {
                    ret = (LoginAccountList)serializer.ReadObject(ms);
                }

                return ret;
            }
            catch (WebException ex)
            {
                if (ex.Response == null) throw;
                using (var stream = ex.Response.GetResponseStream())
                using (var reader = new StreamReader(stream))
                {
                    var result = reader.ReadToEnd();
                    // Bad credentials are not treated as an error: a body containing
                    // USER_AUTHENTICATION_FAILED yields a list with no accounts, so callers see
                    // failed login as zero accounts. Any other error body is thrown with the
                    // request URI.
                    if (result.Contains("USER_AUTHENTICATION_FAILED"))
                        return new LoginAccountList { loginAccounts = new List<LoginAccount>() };

                    throw new Exception(string.Format("\r\nUri: {0} \r\n:Error{1}", ex.Response.ResponseUri.ToString().Replace("=","eq"), result));                    
                }
            }
        }

        // return all statuses for all envelopes changed or updated after a certain date-time
        public EnvelopeStatusResponse GetStatusChanges(string username, string encryptedPassword, List<string> envelopeIDsToInclude, DateTime dtOldest)
        {
            // Sends no send-on-behalf value, so the call runs as the given user.
            WebClientWrapper wc = new WebClientWrapper();
            wc.AddHeader("X-DocuSign-Authentication", BuildDSHeader(username, this._encryption.Decrypt(encryptedPassword), MSDynamicsIntegratorKey, ""));
            try
            {
                // The date is formatted and then percent-encoded by hand. For example, 01/02/03
                // 21:05:07 becomes 01%2F02%2F03%2021%3A05%3A07. Only "/", ":" and space are
                // replaced, and the format uses no other reserved characters.
                string strDate = dtOldest.ToString("MM/dd/yy HH:mm:ss").Replace("/", "%2F").Replace(":", "%3A").Replace(" ", "%20");

                // from_to_status=changed asks for envelopes whose status changed at or after the
                // encoded date.
                string strUrl = string.Format("{0}/accounts/{1}/envelopes?from_date={2}&from_to_status=changed", this._baseAccountUrl, this._accountId, strDate);

                string strResult = wc.DownloadString(strUrl);

                //Parse the response into a csharp object
                EnvelopeStatusResponse ret = null;
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(EnvelopeStatusResponse));

                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(strResult)))
                {
                    ret = (EnvelopeStatusResponse)serializer.ReadObject(ms);
                }

                //If we only want certain envelope ids
                if(!envelopeIDsToInclude.IsNullOrEmpty())
                    ret.envelopes.RemoveAll(e => !envelopeIDsToInclude.Contains(e.envelopeId));                

                // envelopes now holds only the IDs in envelopeIDsToInclude, matched by
                // case-sensitive string equality. For example, ["e1"] against e1 and e2 keeps e1;
                // a null or empty list keeps every envelope.
                return ret;
            }
            catch (WebException ex)
            {
                if (ex.Response == null) throw;
                using (var stream = ex.Response.GetResponseStream())
                using (var reader = new StreamReader(stream))
                {
                    var result = reader.ReadToEnd();
                    throw new Exception(string.Format("\r\nUri: {0} \r\n:Error{1}", ex.Response.ResponseUri.ToString().Replace("=","eq"), result));
                }
            }
        }
        
        /// <summary>
        /// Downloads the envelope's documents as one combined file, with the watermark and
        /// certificate flags set in the query, and returns the raw bytes. No exception handling is
        /// done here, so HTTP errors propagate as WebException.
        /// </summary>
        public byte[] GetEnvelopePDF(string username, string encryptedPassword, string envelopeId)
        {
            WebClientWrapper wc = new WebClientWrapper();
            wc.AddHeader("X-DocuSign-Authentication", BuildDSHeader(username, this._encryption.Decrypt(encryptedPassword), MSDynamicsIntegratorKey, ""));
            string strUrl = string.Format("{0}/accounts/{1}/envelopes/{2}/documents/combined?show_changes=false&watermark=true&certificate=true", 
                                          this._baseAccountUrl, this._accountId, envelopeId);
            return wc.DownloadData(strUrl);
        }

        /// <summary>
        /// Calls func up to tries times. It retries only on a WebException whose message contains
        /// the closed-connection text, and rethrows every other exception at once. If all attempts
        /// fail with that message, it returns default(T), null for reference types, instead of
        /// throwing; with tries of 0 or less, func never runs and default(T) is returned.
        /// </summary>
        public T RetryOnFailure<T>(Func<T> func, int tries = 2)
        {
            T rtn = default(T);
            for (int i = 0; i < tries; i++)
            {
                try
                {
                    rtn = func();
                }
                catch (WebException ex)
                {
                    // With tries = 2, a closed-connection failure followed by a success returns
                    // the second result; two closed-connection failures return default(T).
                    if (!ex.Message.Contains("The underlying connection was closed"))
                        throw;
                    continue;
                }
                // Reached only after func returns without an exception, which ends the loop with
                // that result.
                break;
            }
            return rtn;
        }

        /// <summary>
        /// Builds a CreateEnvelopeRequest and POSTs it as multipart form data. The JSON goes in a
        /// form field named "body", and each document's bytes go as a file keyed by its documentId.
        /// Every recipient passed in is added as a signer. The header carries the send-on-behalf
        /// user, so the envelope is created for that user.
        /// </summary>
        public CreateEnvelopeResponse CreateEnvelope(string strSystemSendUserId, string strSystemSendEncryptedAPIPassword,
            string strSendOnBehalfOfDocuSignUserId, string strEmailBlurb, string strEmailSubject, bool signing, List<EnvelopeRecipient> recipients, List<EnvelopeDocument> documents)
        {
            WebClientWrapper wc = new WebClientWrapper();
            wc.AddHeader("X-DocuSign-Authentication", BuildDSHeader(strSystemSendUserId, _encryption.Decrypt(strSystemSendEncryptedAPIPassword), MSDynamicsIntegratorKey, strSendOnBehalfOfDocuSignUserId));

            //Call the rest api
            try
            {
                string strUrl = string.Format("{0}/accounts/{1}/envelopes?api_password=true", this._baseAccountUrl, this._accountId);

                // signing chooses the initial status: true gives "Sent", which sends the envelope
                // at once, and false gives "created", which leaves a draft. The two custom text
                // fields are fixed and marked not shown and not required.
                var newEnvelopeRequest = new CreateEnvelopeRequest
                {
                    emailBlurb = strEmailBlurb,
                    emailSubject = strEmailSubject,
                    status = signing ? "Sent" : "created",
                    textCustomFields = new List<CustomTextField>
                    {
                        new CustomTextField { name = "AppName", show = "false", required = "false", value = "DocuSignForDynamicsCRM"},
                        new CustomTextField { name = "PlatformName", show = "false", required = "false", value = "DynamicsCRM"}
                    },
                    recipients = new RecipientList
                    {
                        signers = new List<EnvelopeRecipient>()
                    },
                    documents = new List<EnvelopeDocument>()
                };

                // A null or empty list leaves the signer and document lists empty rather than
                // null, so the serialized request always contains both arrays.
                if (recipients != null && recipients.Count > 0)
                    foreach (var recip in recipients)
                        newEnvelopeRequest.recipients.signers.Add(recip);

                if (documents != null && documents.Count > 0)
                    foreach (var doc in documents)
                        newEnvelopeRequest.documents.Add(doc);

                string strRequestPost;
                var serializer = new DataContractJsonSerializer(typeof (CreateEnvelopeRequest));
                using (var ms = new MemoryStream())
                {
                    serializer.WriteObject(ms, newEnvelopeRequest);
                    strRequestPost = Encoding.UTF8.GetString(ms.ToArray());
                }

                // The JSON travels as a form field rather than as the raw body, because the same
                // request must also carry the file parts built below.
                var formData = new NameValueCollection {{"body", strRequestPost}};
                // Each document appears twice in the request: as JSON metadata in "body" and as a
                // file part. Its documentId is reused as the part ID, so the two can be matched.
                var filesToUpload = documents == null || documents.Count <= 0
                                          ? new List<UploadFile>()
                                          : documents.Select(file => new UploadFile
                                          {
                                              ID = file.documentId,
                                              ByteData = file.FileBytes,
                                              Name = file.name
                                          }).ToList();

                //Call the upload method
                var resultantByteArray = wc.UploadFiles(strUrl, filesToUpload, formData);
                // UploadFiles returns bytes, which are decoded as UTF-8 before JSON parsing.
                string strResult = Encoding.UTF8.GetString(resultantByteArray);

                //Parse the response into a csharp object
                var responseSerializer = new DataContractJsonSerializer(typeof (CreateEnvelopeResponse));
                CreateEnvelopeResponse ret = null;

                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(strResult)))
                    ret = (CreateEnvelopeResponse)responseSerializer.ReadObject(ms);

                if (ret == null)
                    throw new Exception("Failed to parse the following json response from DocuSign: " + 
                                        (strResult ?? "unknown json string"));

                return ret;

            }
            catch (WebException ex)
            {
                // Parsed API errors become a plain Exception of the form "message (code)", with
                // fallbacks for missing parts. For example, a null message with code "X" gives "An
                // unknown DocuSign error occurred (X)". This differs from AddMemberToAccount,
                // which throws DocuSignException.
                ResponseError resultError = null;
                if (AbleToParseExceptionToResponseError(ex, out resultError))
                    throw new Exception((resultError.message ?? "An unknown DocuSign error occurred") + " (" + (resultError.errorCode ?? "UNKNOWN CODE") + ")");

                throw ex;
            }
        }

        /// <summary>
        /// POSTs a JSON object holding only returnUrl to the envelope's views/sender endpoint and
        /// returns the parsed view. The header includes the send-on-behalf user, and the URL is
        /// escaped with ToJsonString, which also supplies the quotes.
        /// </summary>
        public ViewResponse GetSenderView(string strSystemSendUserId, string strSystemSendEncryptedAPIPassword,
            string strSOBODocuSignUserId, string envelopeId, string redirectUrl)
        {
            WebClientWrapper wc = new WebClientWrapper();
            wc.AddHeader("X-DocuSign-Authentication", BuildDSHeader(strSystemSendUserId,
                _encryption.Decrypt(strSystemSendEncryptedAPIPassword), MSDynamicsIntegratorKey,
                strSOBODocuSignUserId));

            string strUrl = this._baseAccountUrl + "/accounts/" + this._accountId + "/envelopes/" + envelopeId + "/views/sender";

            string response = wc.UploadString(strUrl, "{ \"returnUrl\": " + ToJsonString(redirectUrl) + " }");
            var responseSerializer = new DataContractJsonSerializer(typeof(ViewResponse));
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(response)))
                return (ViewResponse)responseSerializer.ReadObject(stream);
        }

        /// <summary>
        /// POSTs a GetRecipientViewRequest that names the recipient by full name and email with
        /// email as the authentication method, then adds extra query parameters to the URL it gets
        /// back. No exception handling is done here.
        /// </summary>
        public ViewResponse GetRecipientView(string strSystemSendUserId, string strSystemSendEncryptedAPIPassword,
            string strSOBODocuSignUserId, string strSendingUsersFullName, string strSendingUsersEmail, 
            string envelopeId, string redirectUrl)
        {
            WebClientWrapper wc = new WebClientWrapper();
            wc.AddHeader("X-DocuSign-Authentication", BuildDSHeader(strSystemSendUserId,
                _encryption.Decrypt(strSystemSendEncryptedAPIPassword), MSDynamicsIntegratorKey,
                strSOBODocuSignUserId));

            string strUrl = string.Format("{0}/accounts/{1}/envelopes/{2}/views/recipient?api_password=true", this._baseAccountUrl, this._accountId, envelopeId);

            var newGetRecipientViewRequest = new GetRecipientViewRequest {                                  
                                        authenticationMethod = "email",
                                        email = strSendingUsersEmail,
                                        returnUrl = redirectUrl,
                                        userName = strSendingUsersFullName
                                    };

            string strRequestPost;
            var serializer = new DataContractJsonSerializer(typeof(GetRecipientViewRequest));
            using (var ms = new MemoryStream())
            {
                serializer.WriteObject(ms, newGetRecipientViewRequest);
                strRequestPost = Encoding.UTF8.GetString(ms.ToArray());
            }

            string response = wc.UploadString(strUrl, strRequestPost);
            var responseSerializer = new DataContractJsonSerializer(typeof(ViewResponse));
            ViewResponse ret;

            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(response)))
                ret = (ViewResponse)responseSerializer.ReadObject(stream);

            // The suffix starts with "&", so it relies on the returned URL already having a query
            // string; the two added parameters ask the view to hide the download and print
            // controls.
            ret.url += "&noDownloadPrint=true&appname=docusignit"; //Hide the DL PDF and Print envelope icons

            return ret;            
        }
        
        /// <summary>
        /// Asks for the account console view with a Post that has an empty body, and returns the
        /// parsed ViewResponse. The send-on-behalf user in the header decides whose console it is.
        /// </summary>
        public ViewResponse GetConsoleUrl(string strSystemSendUserId, string strSystemSendEncryptedAPIPassword,
            string strSOBODocuSignUserId)
        {
            WebClientWrapper wc = new WebClientWrapper();
            wc.AddHeader("X-DocuSign-Authentication", BuildDSHeader(strSystemSendUserId,
                _encryption.Decrypt(strSystemSendEncryptedAPIPassword), MSDynamicsIntegratorKey,
                strSOBODocuSignUserId));

            string strUrl = string.Format("{0}/accounts/{1}/views/console", this._baseAccountUrl, this._accountId);

            string response = wc.Post(strUrl, string.Empty);
            var responseSerializer = new DataContractJsonSerializer(typeof(ViewResponse));
            ViewResponse ret = null;

            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(response)))
                ret = (ViewResponse)responseSerializer.ReadObject(stream);

            return ret;
        }

        public EnvelopeTemplates GetEnvelopeMatchingTemplates(string strSystemSendUserId, string strSystemSendEncryptedAPIPassword,
            string strSOBODocuSignUserId, string envelopeId)
        {
            WebClientWrapper wc = new WebClientWrapper();
            wc.AddHeader("X-DocuSign-Authentication", BuildDSHeader(strSystemSendUserId,
                _encryption.Decrypt(strSystemSendEncryptedAPIPassword), MSDynamicsIntegratorKey,
                strSOBODocuSignUserId));

            // %2C is an encoded comma, so the include parameter is "matching,applied" and asks for
            // both groups of templates.
            string strUrl = string.Format("{0}/accounts/{1}/envelopes/{2}/templates?include=matching%2Capplied", this._baseAccountUrl, this._accountId, envelopeId);

            var response = wc.DownloadString(strUrl);
            var responseSerializer = new DataContractJsonSerializer(typeof(EnvelopeTemplates));
            EnvelopeTemplates ret = null;

            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(response)))
                ret = (EnvelopeTemplates)responseSerializer.ReadObject(stream);

            return ret;
        }

        /// <summary>
        /// POSTs the serialized templates to the envelope's templates endpoint. Success is judged
        /// by text matching: a response containing both "errorDetails" and "errorCode" throws with
        /// the raw body, and an empty response also throws. So the method either returns true or
        /// throws, never false.
        /// </summary>
        public bool AddTemplatesToEnvelope(string strSystemSendUserId, string strSystemSendEncryptedAPIPassword,
            string strSOBODocuSignUserId, string envelopeId, DocumentTemplates templates)
        {
            WebClientWrapper wc = new WebClientWrapper();
            wc.AddHeader("X-DocuSign-Authentication", BuildDSHeader(strSystemSendUserId,
                _encryption.Decrypt(strSystemSendEncryptedAPIPassword), MSDynamicsIntegratorKey,
                strSOBODocuSignUserId));

            string strUrl = string.Format("{0}/accounts/{1}/envelopes/{2}/templates", this._baseAccountUrl, this._accountId, envelopeId);
            string strRequestPost = string.Empty;

            var serializer = new DataContractJsonSerializer(typeof(DocumentTemplates));
            using (var ms = new MemoryStream())
            {
                serializer.WriteObject(ms, templates);
                strRequestPost = Encoding.UTF8.GetString(ms.ToArray());
            }
            
            var responseString = wc.UploadString(strUrl, strRequestPost);
            if (responseString.IsNullOrEmpty())
                throw new Exception("Failed to retrieve a response from DocuSign");

            if(responseString.Contains("errorDetails") && responseString.Contains("errorCode"))
                throw new Exception(responseString);

            return true;
        }

        /// <summary>
        /// GETs the envelope's documents endpoint and returns the parsed AssetResponse. The list
        /// comes back as JSON, unlike GetEnvelopePDF, which downloads combined file bytes.
        /// </summary>
        public AssetResponse GetEnvelopeAssets(string username, string encryptedPassword, string envelopeId)
        {
            WebClientWrapper wc = new WebClientWrapper();
            wc.AddHeader("X-DocuSign-Authentication", BuildDSHeader(username, 
                                                                    this._encryption.Decrypt(encryptedPassword), 
                                                                    MSDynamicsIntegratorKey, ""));

            string strUrl = string.Format("{0}/accounts/{1}/envelopes/{2}/documents", this._baseAccountUrl, this._accountId, envelopeId);
            var response = wc.DownloadString(strUrl);

            //Parse the response into a csharp object
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(AssetResponse));
            AssetResponse ret = null;

            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(response)))
            {
                ret = (AssetResponse)serializer.ReadObject(ms);
            }

            return ret;
        }



        /// <summary>
        /// GETs the envelope's recipients and parses them into RecipientList, the same type
        /// CreateEnvelope uses to send its signers.
        /// </summary>
        public RecipientList GetEnvelopeRecipients(string username, string encryptedPassword, string envelopeId)
        {
            WebClientWrapper wc = new WebClientWrapper();
            wc.AddHeader("X-DocuSign-Authentication", BuildDSHeader(username,
                                                                    this._encryption.Decrypt(encryptedPassword),
                                                                    MSDynamicsIntegratorKey, ""));

            string strUrl = string.Format("{0}/accounts/{1}/envelopes/{2}/recipients", this._baseAccountUrl, this._accountId, envelopeId);
            var response = wc.DownloadString(strUrl);

            //Parse the response into a csharp object
            var serializer = new DataContractJsonSerializer(typeof(RecipientList));
            RecipientList ret = null;

            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(response)))
            {
                ret = (RecipientList)serializer.ReadObject(ms);
            }

            return ret;
        }

        /// <summary>
        /// Voids an envelope with a PUT to its URL, using status "voided" and a reason. The
        /// response body is not read, so success is silent and failures surface only as exceptions
        /// from Put.
        /// </summary>
        public void VoidEnvelope(string strSystemSendUserId, string strSystemSendEncryptedAPIPassword, string strEnvelopeId, string strVoidReasons = "Voided by DocuSign for CRM")
        {
            WebClientWrapper wc = new WebClientWrapper();
            wc.AddHeader("X-DocuSign-Authentication", BuildDSHeader(strSystemSendUserId, _encryption.Decrypt(strSystemSendEncryptedAPIPassword), MSDynamicsIntegratorKey, ""));

            string strUrl = string.Format("{0}/accounts/{1}/envelopes/{2}", this._baseAccountUrl, this._accountId, strEnvelopeId);
            // The default parameter value only applies when the argument is omitted, so the ??
            // fallback also covers callers that pass null explicitly.
            var newVoidEnvelopeRequest = new VoidEnvelopeRequest
            {
                status = "voided",
                voidedReason = strVoidReasons ?? "Voided by DocuSign for CRM"
            };
            
            string strRequestPost = null;
            var serializer = new DataContractJsonSerializer(typeof(VoidEnvelopeRequest));
            
            using (var ms = new MemoryStream())
            {
                serializer.WriteObject(ms, newVoidEnvelopeRequest);
                strRequestPost = Encoding.UTF8.GetString(ms.ToArray());
            }

            wc.Put(strUrl, strRequestPost);
        }

    }
}
