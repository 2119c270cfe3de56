using Crm;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace DocuSign.Tests
{
    /// <summary>
    /// Joins the plugins as the example does: a copy of the seed organization, and services acting
    /// as its users.
    /// </summary>
    static class Org
    {
        public const string Admin = "Alice Admin", TraceAdmin = "Tom Trace", Sender = "Sam Sender", NoRole = "Nora Norole";

        /// <summary>The signing service stand-in's first account (stubs/SigningService/seed.json).</summary>
        public const string AccountGuid = "7f3c1e2a-5b1d-4c8e-9a10-3d2f00000001", ApiPassword = "api-contoso-1",
            Owner = "olivia.owner@contoso.example", OwnerPassword = "Owner-pass-1", OwnerUserId = "c0ffee00-0000-4000-8000-000000000001",
            Member = "riley.member@contoso.example", MemberUserId = "c0ffee00-0000-4000-8000-000000000002", Demo = "506100001";

        /// <summary>
        /// A fresh Guid in the file name gives each test its own organization file, so tests never
        /// share state.
        /// </summary>
        public static Organization Open() => new Organization(Path.Combine(Path.GetTempPath(), "org-" + Guid.NewGuid() + ".json"));

        /// <summary>
        /// As finds the user by the name given and builds a service acting as that user.
        /// </summary>
        public static IOrganizationService As(this Organization org, string who) => org.ServiceFor(org.FindUser(who).Id);

        /// <summary>
        /// Pairs consecutive arguments: Params("a","1","b","2") gives
        /// [{"name":"a","value":"1"},{"name":"b","value":"2"}]. An odd trailing argument is
        /// dropped, because Length / 2 rounds down.
        /// </summary>
        public static string Params(params string[] nameValues) =>
            JsonSerializer.Serialize(Enumerable.Range(0, nameValues.Length / 2).Select(i => new { name = nameValues[2 * i], value = nameValues[2 * i + 1] }));

        /// <summary>Creates a docusign_request and returns its saved docusign_response.</summary>
        public static string Request(this IOrganizationService service, string name, params string[] nameValues)
        {
            var request = new Entity("docusign_request") { ["docusign_name"] = name };
            // With no pairs, docusign_request is left unset rather than stored as an empty array.
            if (nameValues.Length > 0) request["docusign_request"] = Params(nameValues);
            Guid id = service.Create(request);
            // The second Retrieve sees whatever the pipeline wrote during Create.
            // GetAttributeValue gives null when the column is missing.
            return service.Retrieve("docusign_request", id, new ColumnSet(true)).GetAttributeValue<string>("docusign_response");
        }

        /// <summary>
        /// Invalid JSON throws JsonException here.
        /// </summary>
        public static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

        public static Entity[] All(this IOrganizationService service, string entityName) =>
            service.RetrieveMultiple(new QueryExpression(entityName) { ColumnSet = new ColumnSet(true) }).Entities.ToArray();

        /// <summary>A valid configuration as an administrator creates it.</summary>
        public static Guid CreateValidConfiguration(this IOrganizationService admin, string apiPassword = ApiPassword,
            string server = "https://demo.docusign.net/restapi/v2", string accountId = AccountGuid, string loginEmail = Owner)
        {
            // Fails the test at once if encryption fails. The generated key is stored beside the
            // ciphertext in the record.
            Assert.True(Utilities.TryEncrypt(apiPassword, out string key, out string encrypted));
            return admin.Create(new Entity("docusign_accountconfiguration")
            {
                ["docusign_name"] = "Contoso signing",
                ["docusign_systemsendaccountid"] = accountId,
                ["docusign_server"] = server,
                ["docusign_loginpasswordencrypted"] = encrypted,
                ["docusign_encryptionkey"] = key,
                ["docusign_loginemail"] = loginEmail,
                ["docusign_systemsenduserid"] = OwnerUserId,
            });
        }

        /// <summary>
        /// One flag drives both signing and get-signatures, so a test cannot enable only one of
        /// them this way.
        /// </summary>
        public static Guid CreateDocuSignEntity(this IOrganizationService admin, string entityName, bool enabled = true) =>
            admin.Create(new Entity("docusign_entity") { ["docusign_name"] = entityName, ["docusign_signingenabled"] = enabled, ["docusign_getsignaturesenabled"] = enabled });

        public static Crm.Relationship Relationship(this Organization org, string schemaName)
        {
            org.Run(() => 0);
            // FirstOrDefault gives the default when no relationship has that schema name.
            return org.Relationships.FirstOrDefault(r => r.SchemaName == schemaName);
        }
    }
}
