/*
 * Drives the configuration, DocuSign user and DocuSign entity records through the organisation
 * pipeline as different callers, and checks what their plugins allow, refuse and change. Each test
 * opens a fresh organisation with Open and then acts through As with a chosen caller. Refusals
 * surface as InvalidPluginExecutionException, and the tests match part of the message text. Most
 * tests first need a configuration created by an administrator, because user and entity records
 * are refused without one. Deletes are checked for the records they take with them, and entity
 * records for the status relationship they shape.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using Xunit;
using static DocuSign.Tests.Org;

namespace DocuSign.Tests
{
    /// <summary>The configuration, user and entity plugins guarding their records, through the pipeline.</summary>
    public class RecordPluginTests
    {
        [Fact]
        public void OnlyAdministratorsCreateTheOneConfiguration()
        {
            var org = Open();
            // The sender's refusal names administrators, not the one-record limit that is checked
            // afterwards.
            Assert.Contains("Only system administrators can create", Assert.Throws<InvalidPluginExecutionException>(() => org.As(Sender).CreateValidConfiguration()).Message);
            org.As(Admin).CreateValidConfiguration();
            // A second configuration is refused with the one-record message, and the count below
            // confirms that only the first was stored.
            Assert.Contains("already 1 or more", Assert.Throws<InvalidPluginExecutionException>(() => org.As(TraceAdmin).CreateValidConfiguration()).Message);
            Assert.Single(org.As(Admin).All("docusign_accountconfiguration"));
        }

        [Fact]
        public void OnlyAdministratorsUpdateTheConfigurationAndTheTraceAdministratorLeavesATrace()
        {
            var org = Open();
            var id = org.As(Admin).CreateValidConfiguration();
            // The sender's update is refused; its message is not checked here.
            Assert.Throws<InvalidPluginExecutionException>(() => org.As(Sender).Update(new Entity("docusign_accountconfiguration", id) { ["docusign_name"] = "x" }));
            org.As(Admin).Update(new Entity("docusign_accountconfiguration", id) { ["docusign_name"] = "renamed" });
            // An update by the plain administrator writes no trace record, which is what the later
            // NotEmpty contrasts with.
            Assert.Empty(org.As(Admin).All("docusign_trace"));
            // The same kind of update by the trace administrator both saves the new name and
            // leaves at least one docusign_trace record.
            org.As(TraceAdmin).Update(new Entity("docusign_accountconfiguration", id) { ["docusign_name"] = "traced" });
            Assert.Equal("traced", org.As(Admin).Retrieve("docusign_accountconfiguration", id, new ColumnSet(true)).GetAttributeValue<string>("docusign_name"));
            Assert.NotEmpty(org.As(Admin).All("docusign_trace"));
        }

        [Fact]
        public void DeletingTheConfigurationRemovesTheSigningData()
        {
            var org = Open();
            var admin = org.As(Admin);
            var id = admin.CreateValidConfiguration();
            // A DocuSign entity and a user record are created so the delete has signing data to
            // remove.
            admin.CreateDocuSignEntity("contact");
            admin.Create(new Entity("docusign_user") { ["docusign_name"] = "x" });
            Assert.Contains("Only system administrators can delete", Assert.Throws<InvalidPluginExecutionException>(() => org.As(Sender).Delete("docusign_accountconfiguration", id)).Message);
            // The refused delete removes nothing, because the user record is still there.
            Assert.Single(admin.All("docusign_user"));
            // A successful delete takes the user and entity records with it, along with the
            // configuration itself.
            admin.Delete("docusign_accountconfiguration", id);
            Assert.Empty(admin.All("docusign_user"));
            Assert.Empty(admin.All("docusign_entity"));
            Assert.Empty(admin.All("docusign_accountconfiguration"));
        }

        [Fact]
        public void ADocuSignUserGetsTheConfigurationAndTheCallingUser()
        {
            var org = Open();
            // Creating a user is refused until a configuration exists.
            Assert.Contains("without an account configuration", Assert.Throws<InvalidPluginExecutionException>(() => org.As(Sender).Create(new Entity("docusign_user"))).Message);
            var configId = org.As(Admin).CreateValidConfiguration();
            // The sender creates the record with only a name, and the plugin fills in the rest.
            var id = org.As(Sender).Create(new Entity("docusign_user") { ["docusign_name"] = "Sam" });
            var user = org.As(Admin).Retrieve("docusign_user", id, new ColumnSet(true));
            var sender = org.FindUser(Sender).Id;
            // The record points to the configuration and to the caller's system user, and holds
            // that user's id again as text.
            Assert.Equal(configId, user.GetAttributeValue<EntityReference>("docusign_docusignaccountusersid").Id);
            Assert.Equal(sender, user.GetAttributeValue<EntityReference>("docusign_systemuser").Id);
            Assert.Equal(sender.ToString(), user.GetAttributeValue<string>("docusign_crmuserid"));
        }

        [Fact]
        public void ADocuSignEntityNeedsAnAdministratorAndAConfigurationAndRelatesToStatus()
        {
            var org = Open();
            // Without a configuration even an administrator is refused.
            Assert.Contains("without a DocuSign Account Configuration", Assert.Throws<InvalidPluginExecutionException>(() => org.As(Admin).CreateDocuSignEntity("account")).Message);
            org.As(Admin).CreateValidConfiguration();
            Assert.Contains("Only admins", Assert.Throws<InvalidPluginExecutionException>(() => org.As(Sender).CreateDocuSignEntity("account")).Message);
            // The capitalised name still yields the lower-case relationship name, and with enabled
            // false its menu is DoNotDisplay.
            org.As(Admin).CreateDocuSignEntity("Account", enabled: false);
            var relationship = org.Relationship("docusign_account_docusign_status");
            Assert.Equal("docusign_parent_accountid", relationship.ReferencingAttribute);
            Assert.Equal("DoNotDisplay", relationship.MenuBehavior);
            // A second entity for account is refused although it is spelled in lower case this
            // time, so the duplicate check ignores case.
            Assert.Contains("already exists", Assert.Throws<InvalidPluginExecutionException>(() => org.As(Admin).CreateDocuSignEntity("account")).Message);
        }

        [Fact]
        public void UpdatingADocuSignEntityTogglesTheStatusMenuAndDeletingRemovesTheRelationship()
        {
            var org = Open();
            var admin = org.As(Admin);
            admin.CreateValidConfiguration();
            var id = admin.CreateDocuSignEntity("account");
            // A newly created entity shows the status menu with UseLabel.
            Assert.Equal("UseLabel", org.Relationship("docusign_account_docusign_status").MenuBehavior);

            // An update carrying only the signing flag leaves the menu as it was.
            admin.Update(new Entity("docusign_entity", id) { ["docusign_signingenabled"] = false });
            Assert.Equal("UseLabel", org.Relationship("docusign_account_docusign_status").MenuBehavior);
            admin.Update(new Entity("docusign_entity", id) { ["docusign_signingenabled"] = true });
            // With the name and both flags false in one update, the menu is hidden.
            admin.Update(new Entity("docusign_entity", id) { ["docusign_name"] = "account", ["docusign_signingenabled"] = false, ["docusign_getsignaturesenabled"] = false });
            Assert.Equal("DoNotDisplay", org.Relationship("docusign_account_docusign_status").MenuBehavior);
            // Signing set back to true, with signatures still false, is enough to show the menu
            // again.
            admin.Update(new Entity("docusign_entity", id) { ["docusign_name"] = "account", ["docusign_signingenabled"] = true, ["docusign_getsignaturesenabled"] = false });
            Assert.Equal("UseLabel", org.Relationship("docusign_account_docusign_status").MenuBehavior);

            // Deleting the entity record removes the relationship, so Relationship then answers
            // null.
            admin.Delete("docusign_entity", id);
            Assert.Null(org.Relationship("docusign_account_docusign_status"));
            Assert.Empty(admin.All("docusign_entity"));
        }
    }
}
