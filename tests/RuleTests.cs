/*
 * Tests single rules directly, without the pipeline. They cover how role privileges add up to the
 * admin and per-entity flags, which send-on-behalf settings a login account lacks, and when an
 * add-user answer counts as an error. They also check that encryption round-trips, how an
 * unfinished envelope reads, and how environment option values map. Privilege lists are built from
 * bare names, and the signing-service answer types are either filled in by hand or read from JSON
 * with DataContractJsonSerializer.
 */
using DocuSign.DSREST;
using DocuSign.EntityModels;
using DocuSign.Integrations.Encryption;
using DocuSign.LanbeRio.DocuSignRequestHandlers;
using Microsoft.Xrm.Sdk;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace DocuSign.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Holds six privileges (Append, AppendTo, Create, Delete, Read, Write) for each of four
        /// solution entities, 24 in all.
        /// </summary>
        static readonly string[] AllSolutionPrivileges =
        {
            "prvAppenddocusign_accountconfiguration", "prvAppendTodocusign_accountconfiguration", "prvCreatedocusign_accountconfiguration", "prvDeletedocusign_accountconfiguration", "prvReaddocusign_accountconfiguration", "prvWritedocusign_accountconfiguration",
            "prvAppenddocusign_request", "prvAppendTodocusign_request", "prvCreatedocusign_request", "prvDeletedocusign_request", "prvReaddocusign_request", "prvWritedocusign_request",
            "prvAppenddocusign_status", "prvAppendTodocusign_status", "prvCreatedocusign_status", "prvDeletedocusign_status", "prvReaddocusign_status", "prvWritedocusign_status",
            "prvAppenddocusign_user", "prvAppendTodocusign_user", "prvCreatedocusign_user", "prvDeletedocusign_user", "prvReaddocusign_user", "prvWritedocusign_user",
        };
        /// <summary>
        /// These are the six privileges on the platform's Solution entity, which admin needs
        /// besides the sets above.
        /// </summary>
        static readonly string[] BuiltIn = { "prvCreateSolution", "prvReadSolution", "prvWriteSolution", "prvDeleteSolution", "prvAppendSolution", "prvAppendToSolution" };

        /// <summary>
        /// Wraps each name in a privilege entity that holds only its name attribute.
        /// </summary>
        static List<PrivilegeModel> Privileges(IEnumerable<string> names) =>
            names.Select(n => new PrivilegeModel(new Entity("privilege") { ["name"] = n })).ToList();

        [Fact]
        public void AdminNeedsEverySetInFullAndTheSolutionPrivileges()
        {
            // BuiltIn appears twice, so duplicate privileges do not stop admin.
            Assert.True(GetUserRolesPrivilegesRequestHandler.DeterminePrivileges(Privileges(AllSolutionPrivileges.Concat(BuiltIn).Concat(BuiltIn))).is_admin);

            // Skip(1) drops prvAppenddocusign_accountconfiguration and leaves five of its six.
            // That set then fails while the request set stays complete, and admin is lost.
            var fiveOfSix = GetUserRolesPrivilegesRequestHandler.DeterminePrivileges(Privileges(AllSolutionPrivileges.Skip(1).Concat(BuiltIn)));
            Assert.False(fiveOfSix.has_config);
            Assert.True(fiveOfSix.has_request);
            Assert.False(fiveOfSix.is_admin);

            // Every entity set is complete but there are no Solution privileges, so the per-entity
            // flags hold but admin does not.
            var noSolutionRights = GetUserRolesPrivilegesRequestHandler.DeterminePrivileges(Privileges(AllSolutionPrivileges));
            Assert.True(noSolutionRights.has_config && noSolutionRights.has_user && noSolutionRights.has_status);
            Assert.False(noSolutionRights.is_admin);
        }

        [Fact]
        public void MissingSOBOSettingsAreTheOnesNotExactlyTrue()
        {
            var account = new LoginAccount
            {
                loginUserSettings = new List<UserSetting>
                {
                    new UserSetting { name = "canManageAccount", value = "true" },
                    new UserSetting { name = "canSendEnvelope", value = "True" },
                    new UserSetting { name = "apiAccountWideAccess", value = "true" },
                    new UserSetting { name = null, value = "true" },
                }
            };
            // canSendEnvelope with the value True fails because only exactly true counts, and
            // allowSendOnBehalfOf is absent. The entry with a null name is passed over, and
            // missing names come back with a capital first letter.
            Assert.Equal(new[] { "CanSendEnvelope", "AllowSendOnBehalfOf" }, account.GetMissingSOBOAccountSettings());
            // An account with no settings lacks all four.
            Assert.Equal(4, new LoginAccount().GetMissingSOBOAccountSettings().Count);
        }

        [Fact]
        public void AnAddUserErrorCountsOnlyOutsideSuccessStatusWithCodeAndMessage()
        {
            var error = new ResponseError { errorCode = "USER_ALREADY_EXISTS_IN_ACCOUNT", message = "exists" };
            var response = new AddUserResponse
            {
                newUsers = new List<ResponseUser>
                {
                    new ResponseUser { errorDetails = new ResponseError { errorCode = "X", message = "" } },
                    new ResponseUser { errorDetails = error },
                }
            };
            // A status of 300 counts as success, so nothing is reported and the error comes back
            // null.
            Assert.False(response.ContainsAtLeastOneAPIError(300, out var none));
            Assert.Null(none);
            // At 400 the first user is skipped because its message is empty, and the second user's
            // error object itself is returned.
            Assert.True(response.ContainsAtLeastOneAPIError(400, out var first));
            Assert.Same(error, first);
            // A null status also counts as outside success.
            Assert.True(response.ContainsAtLeastOneAPIError(null, out _));
            // No users means no error.
            Assert.False(new AddUserResponse { newUsers = new List<ResponseUser>() }.ContainsAtLeastOneAPIError(400, out _));
        }

        [Fact]
        public void AnEncryptedPasswordDecryptsToItself()
        {
            // TryEncrypt makes its own key and returns it with the cipher text. The non-ASCII
            // letters check that the text encoding survives the round trip.
            Assert.True(Utilities.TryEncrypt("Kennwort-äöü-1", out string key, out string encrypted));
            var crypto = new Crypto(new AesManaged());
            // The Crypto must be initialised with that key before Decrypt.
            crypto.Init(key);
            Assert.Equal("Kennwort-äöü-1", crypto.Decrypt(encrypted));
        }

        [Fact]
        public void AnUnfinishedEnvelopeReadsWithoutTheTimesItHasNotReached()
        {
            string sent = "{\"status\":\"sent\",\"createdDateTime\":\"2026-11-21T09:00:00Z\",\"sentDateTime\":\"2026-11-21T10:00:00Z\",\"envelopeId\":\"e2\"}";
            using var json = new MemoryStream(Encoding.UTF8.GetBytes(sent));
            // completedDateTime is absent from the JSON, so it stays null instead of taking a
            // default time.
            Assert.Null(((EnvelopeResponse)new DataContractJsonSerializer(typeof(EnvelopeResponse)).ReadObject(json)).completedDateTime);
        }

        [Fact]
        public void EachEnvironmentValueMapsAndAnotherIsRefused()
        {
            Assert.Equal(DS.DocuSignEnv.Production, DocuSignConfiguration.GetEnvironmentFor(new OptionSetValue(506100000)));
            Assert.Equal(DS.DocuSignEnv.Demo, DocuSignConfiguration.GetEnvironmentFor(new OptionSetValue(506100001)));
            Assert.Equal(DS.DocuSignEnv.EU, DocuSignConfiguration.GetEnvironmentFor(new OptionSetValue(506100002)));
            // The next value up and a missing option set are both refused rather than given a
            // default environment.
            Assert.Throws<InvalidPluginExecutionException>(() => DocuSignConfiguration.GetEnvironmentFor(new OptionSetValue(506100003)));
            Assert.Throws<InvalidPluginExecutionException>(() => DocuSignConfiguration.GetEnvironmentFor(null));
        }
    }
}
