/*
 * Runs the requests that reach the signing service through the pipeline: listing a login's
 * accounts, logging in, provisioning a new account, adding members, opening the console and
 * signing, and updating envelope status. Login details and account and user ids come from shared
 * values in Org. Most tests start from a logged-in or valid configuration. Configuration reads the
 * single stored configuration, so tests can check it through DocuSignAccountConfigModel or call DS
 * with it directly. The status test walks a completed envelope through three cases: stored as a
 * signed document, stored as a text note when too large, and missed when the last check is too
 * late.
 */
using DocuSign.DSREST;
using DocuSign.EntityModels;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Linq;
using Xunit;
using static DocuSign.Tests.Org;

namespace DocuSign.Tests
{
    /// <summary>
    /// Request handlers that call the signing service, through the pipeline, with the signing
    /// service's stand-in running (stubs/with-signing-service).
    /// </summary>
    public class SigningServiceTests
    {
        /// <summary>
        /// These are envelope ids the signing service answers for: a completed envelope, one whose
        /// first signing step has a single signer, and one where that step has two.
        /// </summary>
        const string Completed = "0b1e5f2a-0000-4000-8000-00000000e001", SoleFirstSigner = "0b1e5f2a-0000-4000-8000-00000000e002", TwoFirstSigners = "0b1e5f2a-0000-4000-8000-00000000e003";

        /// <summary>
        /// Builds the logintodocusignaccount parameters as name-value pairs, on the demo
        /// environment and the shared account unless another guid is given.
        /// </summary>
        static string[] Login(string email, string password, string accountGuid = AccountGuid) =>
            new[] { "email", email, "password", password, "accountGuid", accountGuid, "environmentValue", Demo };

        /// <summary>
        /// Single fails the test if there is no configuration or more than one.
        /// </summary>
        static Entity Configuration(IOrganizationService service) => service.All("docusign_accountconfiguration").Single();

        [Fact]
        public void GetDocuSignAccountsListsTheLoginsAccountsAndNoneForAWrongPassword()
        {
            var admin = Open().As(Admin);
            var accounts = Json(admin.Request("getdocusignaccounts", "email", Owner, "password", OwnerPassword, "environmentValue", Demo));
            var account = Assert.Single(accounts.EnumerateArray());
            Assert.Equal(AccountGuid, account.GetProperty("accountIdGuid").GetString());
            // Each listed account carries its base URL including the accounts path.
            Assert.Equal("https://demo.docusign.net/restapi/v2/accounts/1703061", account.GetProperty("baseUrl").GetString());
            // A wrong password answers an empty array rather than a refusal.
            Assert.Equal("[]", admin.Request("getdocusignaccounts", "email", Owner, "password", "wrong", "environmentValue", Demo));
        }

        [Fact]
        public void LoggingInCreatesAConfigurationThatTheNextCallCanUse()
        {
            var org = Open();
            var admin = org.As(Admin);
            // A login whose account lacks a send-on-behalf setting is refused, with the missing
            // setting named in the message.
            Assert.Contains("AllowSendOnBehalfOf", Assert.Throws<InvalidPluginExecutionException>(() =>
                admin.Request("logintodocusignaccount", Login("mark.missing@fabrikam.example", "Missing-pass-3", "7f3c1e2a-5b1d-4c8e-9a10-3d2f00000002"))).Message);

            admin.Request("logintodocusignaccount", Login(Owner, OwnerPassword));
            var config = new DocuSignAccountConfigModel(Configuration(admin));
            // The stored base URL drops the accounts path that the account list showed.
            Assert.Equal("https://demo.docusign.net/restapi/v2", config.DocuSignBaseUrl);
            Assert.Equal(OwnerUserId, config.DocuSignSystemSendUserId);
            Assert.True(config.IsValid());
            // The stored login email and encrypted password are enough for DS to look up a member,
            // so the configuration is usable as saved.
            Assert.Equal(MemberUserId, new DS(config).GetUsersFromEmail(config.LoginEmail, config.DocuSignEncryptedAPIPassword, Member).Single().userId);

            // A second login is refused once a valid configuration exists.
            Assert.Contains("valid DocuSign account config", Assert.Throws<InvalidPluginExecutionException>(() =>
                admin.Request("logintodocusignaccount", Login(Owner, OwnerPassword))).Message);
        }

        [Fact]
        public void ProvisioningCreatesAnAccountAndItsConfigurationThatTheNewLoginLists()
        {
            var admin = Open().As(Admin);
            // A fresh Guid in N format keeps the address from matching any account that was
            // already provisioned.
            string email = "new-" + Guid.NewGuid().ToString("N") + "@contoso.example";
            var created = Json(admin.Request("provisionnewdocusignaccount", "firstname", "Nina", "lastname", "New", "email", email, "password", "New-pass-1", "environmentValue", Demo));
            string accountGuid = created.GetProperty("docusign_systemsendaccountid").GetString();
            // The account name begins with the person's first and last name, followed by an
            // organisation part.
            Assert.StartsWith("Nina New Dynamics Org: Contoso", created.GetProperty("docusign_name").GetString());
            Assert.True(new DocuSignAccountConfigModel(Configuration(admin)).IsValid());

            var listed = Json(admin.Request("getdocusignaccounts", "email", email, "password", "New-pass-1", "environmentValue", Demo));
            // The new login lists exactly the account just provisioned, identified by its guid.
            Assert.Equal(accountGuid, Assert.Single(listed.EnumerateArray()).GetProperty("accountIdGuid").GetString());
        }

        [Fact]
        public void AddingAMemberCreatesTheUserOrRecoversAnExistingOne()
        {
            var org = Open();
            org.As(Admin).CreateValidConfiguration();
            string email = "added-" + Guid.NewGuid().ToString("N") + "@contoso.example";
            // The trace administrator adds an unknown address, so a user is created; its id is
            // then looked up by email and compared.
            var added = Json(org.As(TraceAdmin).Request("addmembertoaccount", "email", email)).EnumerateArray().Single();
            var config = new DocuSignAccountConfigModel(Configuration(org.As(Admin)));
            Assert.Equal(new DS(config).GetUsersFromEmail(Owner, config.DocuSignEncryptedAPIPassword, email).Single().userId, added.GetProperty("docusign_docusignuserid").GetString());

            // Adding the existing member as the sender recovers that member's user id rather than
            // creating another.
            var recovered = Json(org.As(Sender).Request("addmembertoaccount", "email", Member)).EnumerateArray().Single();
            Assert.Equal(MemberUserId, recovered.GetProperty("docusign_docusignuserid").GetString());
            var users = org.As(Admin).All("docusign_user");
            // Two calls give two user records, both tied to the one configuration.
            Assert.Equal(2, users.Length);
            Assert.All(users, u => Assert.Equal(config.Id, u.GetAttributeValue<EntityReference>("docusign_docusignaccountusersid").Id));
        }

        [Fact]
        public void WithUserProvisioningOffOnlyAnExistingMemberIsLinked()
        {
            var org = Open();
            var admin = org.As(Admin);
            var configId = admin.CreateValidConfiguration();
            // The flag is set as the string False.
            admin.Update(new Entity("docusign_accountconfiguration", configId) { ["docusign_userprovisioningenabled"] = "False" });
            // With provisioning off, an unknown address is refused.
            Assert.Contains("You do not have a DocuSign account", Assert.Throws<InvalidPluginExecutionException>(() =>
                admin.Request("addmembertoaccount", "email", "nobody-" + Guid.NewGuid().ToString("N") + "@contoso.example")).Message);
            // An address that is already a member is still linked.
            var linked = Json(org.As(Sender).Request("addmembertoaccount", "email", Member)).EnumerateArray().Single();
            Assert.Equal(MemberUserId, linked.GetProperty("docusign_docusignuserid").GetString());
        }

        [Fact]
        public void GoToDocuSignAnswersTheConsoleUrl()
        {
            var org = Open();
            var admin = org.As(Admin);
            admin.CreateValidConfiguration();
            // The record is created by the administrator, so by the user plugin it belongs to the
            // administrator, and it carries the owner's signing-service ids.
            admin.Create(new Entity("docusign_user") { ["docusign_name"] = "Olivia Owner", ["docusign_docusignuserid"] = OwnerUserId, ["docusign_docusignid"] = Owner });
            Assert.StartsWith("https://demo.docusign.net/Member/StartInSession.aspx?", Json(admin.Request("gotodocusign")).GetProperty("url").GetString());
        }

        [Fact]
        public void TheFirstSignerGetsASigningUrlOnlyWhenAlone()
        {
            var org = Open();
            org.As(Admin).CreateValidConfiguration();
            var sender = org.As(Sender);
            // The sender joins the account, with no email parameter, before any signing URL is
            // requested.
            sender.Request("addmembertoaccount");
            var statusId = org.As(Admin).Create(new Entity("docusign_status") { ["docusign_name"] = "Order form", ["docusign_returnurlbase"] = "https://crm.contoso.example/return" });

            // Url asks for the first signer's URL of an envelope against the status record and
            // returns the url field.
            string Url(string envelopeId) => Json(sender.Request("getfirstsignerenvelope", "entityId", statusId.ToString(), "envelopeId", envelopeId)).GetProperty("url").GetString();
            string url = Url(SoleFirstSigner);
            Assert.StartsWith("https://demo.docusign.net/Signing/StartInSession.aspx?", url);
            // The URL ends with the suffix that hides download and print.
            Assert.EndsWith("&noDownloadPrint=true&appname=docusignit", url);
            // With two signers in the first step, the answer is an empty string rather than a
            // refusal.
            Assert.Equal("", Url(TwoFirstSigners));
        }

        [Fact]
        public void UpdatingEnvelopeStatusRecordsTheCompletionWithTheSignedDocumentAndAPost()
        {
            var org = Open();
            var admin = org.As(Admin);
            admin.CreateValidConfiguration();
            admin.CreateDocuSignEntity("account");
            var account = admin.All("account")[0].ToEntityReference();
            // Status creates a sent record under the account with a given last check time; most
            // calls keep the default.
            Guid Status(string envelopeId, string lastCheck = "2026-11-19T10:00:00Z") => admin.Create(new Entity("docusign_status")
            {
                ["docusign_name"] = "Master agreement",
                ["docusign_emailsubject"] = "Master agreement",
                ["docusign_envelopeid"] = envelopeId,
                ["docusign_envelopestatus"] = "sent",
                ["docusign_laststatuschecktimestamp"] = lastCheck,
                ["docusign_parent_accountid"] = account,
            });
            // The id is stored in upper case and is still matched, so envelope ids are compared
            // without regard to case.
            var statusId = Status(Completed.ToUpper());

            Assert.Equal("{\"ok\":\"ok\"}", admin.Request("updateallenvelopestatus", "strEntityLogicalName", "account", "strEntityId", account.Id.ToString()));
            var status = admin.Retrieve("docusign_status", statusId, new ColumnSet(true));
            Assert.Equal("completed", status.GetAttributeValue<string>("docusign_envelopestatus"));
            // The last check time is set to the envelope's completion time as the service reports
            // it, compared in UTC.
            Assert.Equal(new DateTime(2026, 11, 20, 10, 0, 0, DateTimeKind.Utc), status.GetAttributeValue<DateTime>("docusign_laststatuscheck").ToUniversalTime());
            var note = Assert.Single(admin.All("annotation"));
            // The note is named after the document with _signed added, not after the status name.
            Assert.Equal("Master Agreement_signed.pdf", note.GetAttributeValue<string>("filename"));
            // The body is base64, and once decoded it starts with the PDF header.
            Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(note.GetAttributeValue<string>("documentbody"))));
            Assert.Equal(account.Id, note.GetAttributeValue<EntityReference>("objectid").Id);
            // One post announces the completion using the status name.
            Assert.Equal("All parties have successfully signed 'Master agreement'.", Assert.Single(admin.All("post")).GetAttributeValue<string>("text"));

            var organization = admin.All("organization")[0];
            // An upload limit of 100 bytes makes the signed document too large to attach.
            admin.Update(new Entity("organization", organization.Id) { ["maxuploadfilesize"] = 100 });
            // This is a second status for the same envelope, in lower case this time.
            Status(Completed);
            admin.Request("updateallenvelopestatus", "strEntityLogicalName", "account", "strEntityId", account.Id.ToString());
            // The new note is the one without a file name: it is text only and names the document
            // that was too large.
            var textOnly = admin.All("annotation").Single(n => n.GetAttributeValue<string>("filename") == null);
            Assert.False(textOnly.GetAttributeValue<bool>("isdocument"));
            Assert.Contains("Master Agreement.docx is too large", textOnly.GetAttributeValue<string>("notetext"));

            // Checked at 15:00 on the 21st, so the query starts at 15:00 on the 20th, after the completion.
            var afternoon = Status(Completed, "2026-11-21T15:00:00Z");
            admin.Request("updateallenvelopestatus", "strEntityLogicalName", "account", "strEntityId", account.Id.ToString());
            // The record keeps its sent status, whereas the first two records, checked at the
            // earlier default time, were found completed.
            Assert.Equal("sent", admin.Retrieve("docusign_status", afternoon, new ColumnSet(true)).GetAttributeValue<string>("docusign_envelopestatus"));
        }
    }
}
