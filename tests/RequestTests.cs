/*
 * Sends named requests through the pipeline with Request and reads the JSON answers with Json.
 * Parameters are passed as alternating names and values. The requests here answer from
 * organisation data alone: partner settings, the refresh token, role privileges, the list of
 * DocuSign entities, the environment switch, and an envelope status update with nothing to fetch.
 * Each test opens its own organisation, and refusals come back as InvalidPluginExecutionException
 * with a message that the test matches in part.
 */
using Microsoft.Xrm.Sdk;
using System.Linq;
using Xunit;
using static DocuSign.Tests.Org;

namespace DocuSign.Tests
{
    /// <summary>Request handlers that need no signing service, through the pipeline.</summary>
    public class RequestTests
    {
        [Fact]
        public void GetDevConfigurationAnswersThePartnerHostAndBothSignedNameFormats()
        {
            var answer = Json(Open().As(Admin).Request("getdevconfiguration"));
            Assert.Equal(ConfigurationProperties.PartnerHostName, answer.GetProperty("partners_hostname").GetString());
            // Only the value of each format entry is compared, in order: Signed first, then
            // SignedWithTimestamp.
            Assert.Equal(new[] { "Signed", "SignedWithTimestamp" }, answer.GetProperty("signed_name_formats").EnumerateArray().Select(f => f.GetProperty("value").GetString()));
        }

        [Fact]
        public void GetPartnersHostnameAnswersTheSetting()
        {
            // The mixed-case name is accepted just like the lower-case one used further down, so
            // request names are matched without regard to case.
            Assert.Equal(ConfigurationProperties.PartnerHostName, Json(Open().As(Admin).Request("GetPartnersHostname")).GetProperty("partnersHostname").GetString());
        }

        [Fact]
        public void TheRefreshTokenIsSetByAnAdministratorAndReadBack()
        {
            var org = Open();
            org.As(Admin).CreateValidConfiguration();
            // Setting the token answers a JSON array holding ok, and a sender can then read the
            // token back.
            Assert.Equal("[\"ok\"]", org.As(Admin).Request("setrefreshtoken", "token", "tok-1"));
            Assert.Equal("tok-1", Json(org.As(Sender).Request("getrefreshtoken")).GetProperty("refreshtoken").GetString());

            // A sender may read the token but not set it, and the administrator's later read shows
            // that tok-1 was kept.
            var refused = Assert.Throws<InvalidPluginExecutionException>(() => org.As(Sender).Request("setrefreshtoken", "token", "tok-2"));
            Assert.Contains("Only system administrators can update", refused.Message);
            Assert.Equal("tok-1", Json(org.As(Admin).Request("getrefreshtoken")).GetProperty("refreshtoken").GetString());
        }

        [Fact]
        public void UserRolePrivilegesTellAnAdministratorFromASender()
        {
            var org = Open();
            // JsonElement.ToString gives True for a JSON true, which is why the administrator's
            // answer is compared as a string.
            string IsAdmin(string who) => Json(org.As(Admin).Request("getuserroleprivileges", "userId", org.FindUser(who).Id.ToString())).GetProperty("is_admin").ToString();
            Assert.Equal("True", IsAdmin(Admin));
            var sender = Json(org.As(Admin).Request("getuserroleprivileges", "userId", org.FindUser(Sender).Id.ToString()));
            // A sender's role grants request privileges but not configuration ones, and the direct
            // role read below confirms this by privilege name.
            Assert.False(sender.GetProperty("is_admin").GetBoolean());
            Assert.True(sender.GetProperty("has_request").GetBoolean());
            Assert.False(sender.GetProperty("has_config").GetBoolean());

            // Assert.Single also checks that the sender holds exactly one role.
            var rolePrivileges = Assert.Single(org.As(Admin).GetUserById(org.FindUser(Sender).Id, true).Roles).Privileges.Select(p => p.Name).ToList();
            Assert.Contains("prvCreatedocusign_request", rolePrivileges);
            Assert.DoesNotContain("prvCreatedocusign_accountconfiguration", rolePrivileges);
        }

        [Fact]
        public void DocuSignEntitiesComeAlphabeticallyInPagesAndFiltered()
        {
            var admin = Open().As(Admin);
            // Names pulls the docusign_EntityLogicalName of each item in the answer array, in the
            // order the answer gives them.
            string[] Names(params string[] parameters) => Json(admin.Request("getdocusignentities", parameters)).EnumerateArray().Select(e => e.GetProperty("docusign_EntityLogicalName").GetString()).ToArray();
            Assert.Equal(new[] { "account", "contact", "lead", "opportunity", "quote" }, Names("page", "1", "pageSize", "5"));
            // Page 2 with a page size of 2 skips account and contact and takes the next two names.
            Assert.Equal(new[] { "lead", "opportunity" }, Names("page", "2", "pageSize", "2"));
            // The filter CONT matches contact in any case, but not account, which has no cont in
            // it.
            Assert.Equal(new[] { "contact" }, Names("page", "1", "pageSize", "5", "searchFilter", "CONT"));
            // Leaving out pageSize is refused with a message that names the parameter.
            Assert.Contains("pageSize", Assert.Throws<InvalidPluginExecutionException>(() => admin.Request("getdocusignentities", "page", "1")).Message);
        }

        [Fact]
        public void ChangingTheEnvironmentSetsItOnceThenClearsTheLoginAndTheSigningData()
        {
            var org = Open();
            var admin = org.As(Admin);
            var configId = admin.CreateValidConfiguration();
            // The value 506100001 is the demo environment, as RuleTests maps it, and switching to
            // it fills docusign_server.
            admin.Request("changedocusignenvironment", "newEnvironmentValue", "506100001");
            var config = admin.Retrieve("docusign_accountconfiguration", configId, new Microsoft.Xrm.Sdk.Query.ColumnSet(true));
            Assert.Equal(506100001, config.GetAttributeValue<OptionSetValue>("docusign_environmentlist").Value);
            Assert.NotEmpty(config.GetAttributeValue<string>("docusign_server"));
            // A user record is added so the next switch has signing data to clear.
            admin.Create(new Entity("docusign_user") { ["docusign_name"] = "x" });

            // Switching to production (506100000) answers ok and clears the server and the stored
            // password to empty strings. It also removes the user records, leaving exactly one
            // docusign_request record.
            Assert.Equal("{\"ok\":\"ok\"}", admin.Request("changedocusignenvironment", "newEnvironmentValue", "506100000"));
            config = admin.Retrieve("docusign_accountconfiguration", configId, new Microsoft.Xrm.Sdk.Query.ColumnSet(true));
            Assert.Equal(506100000, config.GetAttributeValue<OptionSetValue>("docusign_environmentlist").Value);
            Assert.Equal("", config.GetAttributeValue<string>("docusign_server"));
            Assert.Equal("", config.GetAttributeValue<string>("docusign_loginpasswordencrypted"));
            Assert.Empty(admin.All("docusign_user"));
            Assert.Single(admin.All("docusign_request"));

            // A value outside the known environments is refused.
            Assert.Contains("unsupported environment", Assert.Throws<InvalidPluginExecutionException>(() => admin.Request("changedocusignenvironment", "newEnvironmentValue", "7")).Message);
        }

        [Fact]
        public void UpdatingEnvelopeStatusWithNoIncompleteTransactionAnswersOkWithoutACall()
        {
            var org = Open();
            var admin = org.As(Admin);
            // The server sits on a host under the reserved invalid top-level name, so an ok answer
            // shows that no call was made.
            admin.CreateValidConfiguration(server: "https://no-call.invalid/restapi/v2");
            admin.CreateDocuSignEntity("account");
            // No status records are created for this account, so there is nothing incomplete to
            // look up.
            var account = admin.All("account")[0];
            Assert.Equal("{\"ok\":\"ok\"}", admin.Request("updateallenvelopestatus", "strEntityLogicalName", "account", "strEntityId", account.Id.ToString()));
            // Only account was enabled, so the same request for contact is refused.
            Assert.Contains("not currently enabled for contact", Assert.Throws<InvalidPluginExecutionException>(() =>
                admin.Request("updateallenvelopestatus", "strEntityLogicalName", "contact", "strEntityId", account.Id.ToString())).Message);
        }

        [Fact]
        public void UnknownRequestsAndUsersWithoutARoleAreRefusedAndNothingIsSaved()
        {
            var org = Open();
            // The refusal repeats the unknown request name.
            Assert.Contains("unsupported docusign request nosuchrequest", Assert.Throws<InvalidPluginExecutionException>(() => org.As(Admin).Request("nosuchrequest")).Message);
            // A user without a role is refused, and so is a user whose full name is SYSTEM with an
            // empty first name.
            Assert.Contains("appropriate permissions", Assert.Throws<InvalidPluginExecutionException>(() => org.As(NoRole).Request("getpartnershostname")).Message);
            var namedSystem = org.As(Admin).Create(new Entity("systemuser") { ["fullname"] = "SYSTEM", ["firstname"] = "", ["lastname"] = "SYSTEM" });
            Assert.Contains("appropriate permissions", Assert.Throws<InvalidPluginExecutionException>(() => org.ServiceFor(namedSystem).Request("getpartnershostname")).Message);
            // A docusign_request without docusign_name is refused, and the empty list afterwards
            // shows that none was stored.
            Assert.Contains("docusign_name", Assert.Throws<InvalidPluginExecutionException>(() => org.As(Admin).Create(new Entity("docusign_request"))).Message);
            Assert.Empty(org.As(Admin).All("docusign_request"));
            // The system user found by FindUser is let through, unlike the record that only
            // carries the SYSTEM name.
            Assert.Contains("partnersHostname", org.ServiceFor(org.FindUser("system@contoso.example").Id).Request("getpartnershostname"));
        }
    }
}
