/*
 * Declares data-contract types that carry configuration, user, privilege, entity and template data
 * as JSON. Every member sets an explicit Name, so wire keys stay fixed even if a property is
 * renamed. IsRequired = false lets deserialization succeed when a key is absent, leaving the
 * type's default value. DocuSignEntityForJson.From holds the only logic: it projects a CRM Entity
 * whose logical name is docusign_entity into its JSON shape. The template classes nest as
 * EnvelopeTemplates, EnvelopeTemplate and TemplateMatch, matching nested JSON objects.
 */
namespace DocuSign.DSREST
{
    using Microsoft.Xrm.Sdk;
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Carries a host name plus the list of signed-name-format choices, each a value/description
    /// pair from SignedNameFormatJson.
    /// </summary>
    [DataContract]
    public class ConfigurationForJson
    {
        [DataMember(Name = "partners_hostname", IsRequired = false)]
        public string partners_hostname { get; set; }

        [DataMember(Name = "signed_name_formats", IsRequired = false)]
        public SignedNameFormatJson[] signed_name_formats { get; set; }
    }

    /// <summary>
    /// Per-user flags plus string lists per area; each list stays null when its key is missing from
    /// the JSON.
    /// </summary>
    [DataContract]
    public class UserPrivilegesForJson
    {
        [DataMember(Name = "user_id", IsRequired = false)]
        public string user_id { get; set; }

        /// <summary>
        /// An absent bool key deserializes to false, so a missing flag cannot be told apart from an
        /// explicit false.
        /// </summary>
        [DataMember(Name = "is_admin", IsRequired = false)]
        public bool is_admin { get; set; }

        [DataMember(Name = "has_config", IsRequired = false)]
        public bool has_config { get; set; }

        [DataMember(Name = "has_user", IsRequired = false)]
        public bool has_user { get; set; }

        [DataMember(Name = "has_status", IsRequired = false)]
        public bool has_status { get; set; }

        [DataMember(Name = "has_request", IsRequired = false)]
        public bool has_request { get; set; }

        [DataMember(Name = "config_privileges", IsRequired = false)]
        public string[] config_privileges { get; set; }

        [DataMember(Name = "request_privileges", IsRequired = false)]
        public string[] request_privileges { get; set; }

        [DataMember(Name = "status_privileges", IsRequired = false)]
        public string[] status_privileges { get; set; }

        [DataMember(Name = "user_privileges", IsRequired = false)]
        public string[] user_privileges { get; set; }

        [DataMember(Name = "builtin_privileges", IsRequired = false)]
        public string[] builtin_privileges { get; set; }
    }

    /// <summary>
    /// [Serializable] serves formatter-based serialization, while the JSON shape comes from the
    /// DataContract and DataMember attributes.
    /// </summary>
    [Serializable]
    [DataContract]
    public class DocuSignUserForJson
    {
        [DataMember(Name = "docusign_crmuserid", IsRequired = false)]
        public string docusign_crmuserid { get; set; }

        [DataMember(Name = "docusign_docusignid", IsRequired = false)]
        public string docusign_docusignid { get; set; }

        [DataMember(Name = "docusign_docusignuserid", IsRequired = false)]
        public string docusign_docusignuserid { get; set; }

        [DataMember(Name = "docusign_name", IsRequired = false)]
        public string docusign_name { get; set; }

        [DataMember(Name = "docusign_userId", IsRequired = false)]
        public Guid docusign_userId { get; set; }

        [DataMember(Name = "is_docusign_admin", IsRequired = false)]
        public bool is_docusign_admin { get; set; }
    }

    [Serializable]
    [DataContract]
    public class DocuSignUserPrivilegeForJson
    {
        [DataMember(Name = "privilege_id", IsRequired = false)]
        public string privilege_id { get; set; }

        [DataMember(Name = "privilege_name", IsRequired = false)]
        public string privilege_name { get; set; }
    }

    /// <summary>
    /// JSON form of a docusign_entity record's name, target entity names and the two enable flags.
    /// </summary>
    [Serializable]
    [DataContract]
    public class DocuSignEntityForJson
    {
        [DataMember(Name = "docusign_EntityId", IsRequired = false)]
        public Guid docusign_EntityId { get; set; }

        [DataMember(Name = "docusign_EntityLogicalName", IsRequired = false)]
        public string docusign_EntityLogicalName { get; set; }

        [DataMember(Name = "docusign_entitydisplayname", IsRequired = false)]
        public string docusign_entitydisplayname { get; set; }

        [DataMember(Name = "docusign_name", IsRequired = false)]
        public string docusign_name { get; set; }

        [DataMember(Name = "docusign_getsignaturesenabled", IsRequired = false)]
        public bool docusign_getsignaturesenabled { get; set; }

        [DataMember(Name = "docusign_signingenabled", IsRequired = false)]
        public bool docusign_signingenabled { get; set; }

        /// <summary>
        /// Returns null instead of throwing for a null record or another logical name, e.g. an
        /// entity named "account", so callers must null-check the result.
        /// </summary>
        public static DocuSignEntityForJson From(Entity entity)
        {
            if (entity == null || entity.LogicalName != "docusign_entity")
            {
                return null;
            }

            var result = new DocuSignEntityForJson();
            result.docusign_EntityId = entity.Id;
            // Each attribute goes through TryGetValue without checking its return value, so
            // whatever the out variable holds afterwards is copied straight onto the property.
            string logicalname = null;
            entity.TryGetValue("docusign_entitylogicalname", out logicalname);
            result.docusign_EntityLogicalName = logicalname;
            string displayname = null;
            entity.TryGetValue("docusign_entitydisplayname", out displayname);
            result.docusign_entitydisplayname = displayname;
            string name = null;
            entity.TryGetValue("docusign_name", out name);
            result.docusign_name = name;
            // These bool locals need no initializer because passing them as out arguments makes
            // the call assign them.
            bool getsigs;
            entity.TryGetValue("docusign_getsignaturesenabled", out getsigs);
            result.docusign_getsignaturesenabled = getsigs;
            bool signing;
            entity.TryGetValue("docusign_signingenabled", out signing);
            result.docusign_signingenabled = signing;
            return result;
        }
    }

    [DataContract]
    public class SignedNameFormatJson
    {
        [DataMember(Name = "value", IsRequired = false)]
        public string Value { get; set; }

        [DataMember(Name = "description", IsRequired = false)]
        public string Description { get; set; }
    }

    /// <summary>
    /// Several settings are typed string here, such as the remaining-envelope check and the warning
    /// threshold, so consumers receive them as raw text.
    /// </summary>
    [DataContract]
    public class DocuSignAccountConfigForJson
    {
        [DataMember(Name = "docusign_accountconfigurationId", IsRequired = false)]
        public Guid docusign_accountconfigurationId { get; set; }

        [DataMember(Name = "docusign_name", IsRequired = false)]
        public string docusign_name { get; set; }

        [DataMember(Name = "docusign_loginfirstname", IsRequired = false)]
        public string docusign_loginfirstname { get; set; }

        [DataMember(Name = "docusign_loginlastname", IsRequired = false)]
        public string docusign_loginlastname { get; set; }

        [DataMember(Name = "docusign_loginemail", IsRequired = false)]
        public string docusign_loginemail { get; set; }

        [DataMember(Name = "docusign_systemsendaccountid", IsRequired = false)]
        public string docusign_systemsendaccountid { get; set; }

        [DataMember(Name = "docusign_systemsenduserid", IsRequired = false)]
        public string docusign_systemsenduserid { get; set; }

        [DataMember(Name = "docusign_server", IsRequired = false)]
        public string docusign_server { get; set; }

        [DataMember(Name = "docusign_emailsubject", IsRequired = false)]
        public string docusign_emailsubject { get; set; }

        [DataMember(Name = "docusign_emailbody", IsRequired = false)]
        public string docusign_emailbody { get; set; }

        /// <summary>
        /// OptionSetValue is the CRM SDK wrapper for a picklist choice and serializes as a nested
        /// object rather than a bare number.
        /// </summary>
        [DataMember(Name = "docusign_EnvironmentList", IsRequired = false)]
        public OptionSetValue docusign_EnvironmentList { get; set; }

        [DataMember(Name = "docusign_performremainingenvelopecheck", IsRequired = false)]
        public string docusign_performremainingenvelopecheck { get; set; }

        [DataMember(Name = "docusign_envelopewarningthreshold", IsRequired = false)]
        public string docusign_envelopewarningthreshold { get; set; }

        [DataMember(Name = "docusign_signednameformat", IsRequired = false)]
        public string docusign_signednameformat { get; set; }

        [DataMember(Name = "crm_refreshtoken", IsRequired = false)]
        public string crm_refreshtoken { get; set; }

        [DataMember(Name = "crm_hostname", IsRequired = false)]
        public string crm_hostname { get; set; }

        /// <summary>
        /// The only bool in this contract, so a missing key reads as false.
        /// </summary>
        [DataMember(Name = "docusign_userprovisioningenabled", IsRequired = false)]
        public bool docusign_userprovisioningenabled { get; set; }

        [DataMember(Name = "docusign_partnershostname", IsRequired = false)]
        public string docusign_partnershostname { get; set; }
    }

    /// <summary>
    /// Matches a JSON object whose "templates" key holds the array; a missing key leaves it null.
    /// </summary>
    [Serializable]
    [DataContract]
    public class EnvelopeTemplates
    {
        [DataMember(Name = "templates", IsRequired = false)]
        public EnvelopeTemplate[] templates { get; set; }

    }

    [Serializable]
    [DataContract]
    public class EnvelopeTemplate
    {
        [DataMember(Name = "templateId", IsRequired = false)]
        public string templateId { get; set; }

        [DataMember(Name = "documentId", IsRequired = false)]
        public string documentId { get; set; }

        [DataMember(Name = "name", IsRequired = false)]
        public string name { get; set; }

        [DataMember(Name = "applied", IsRequired = false)]
        public bool applied { get; set; }

        [DataMember(Name = "uri", IsRequired = false)]
        public string uri { get; set; }

        /// <summary>
        /// Nested object describing how the template matched a document; its percentage and page
        /// bounds are strings.
        /// </summary>
        [DataMember(Name = "templateMatch", IsRequired = false)]
        public TemplateMatch templateMatch { get; set; }
    }

    [Serializable]
    [DataContract]
    public class TemplateMatch
    {
        [DataMember(Name = "matchPercentage", IsRequired = false)]
        public string matchPercentage { get; set; }

        [DataMember(Name = "documentStartPage", IsRequired = false)]
        public string documentStartPage { get; set; }

        [DataMember(Name = "documentEndPage", IsRequired = false)]
        public string documentEndPage { get; set; }
    }

    /// <summary>
    /// Same wrapper pattern under "documentTemplates"; each entry ties a templateId to a documentId
    /// with page bounds given as strings.
    /// </summary>
    [Serializable]
    [DataContract]
    public class DocumentTemplates
    {
        [DataMember(Name = "documentTemplates", IsRequired = false)]
        public DocumentTemplate[] documentTemplates { get; set; }
    }

    [Serializable]
    [DataContract]
    public class DocumentTemplate
    {
        [DataMember(Name = "templateId", IsRequired = false)]
        public string templateId { get; set; }

        [DataMember(Name = "documentId", IsRequired = false)]
        public string documentId { get; set; }

        [DataMember(Name = "documentStartPage", IsRequired = false)]
        public string documentStartPage { get; set; }

        [DataMember(Name = "documentEndPage", IsRequired = false)]
        public string documentEndPage { get; set; }
    }
}
