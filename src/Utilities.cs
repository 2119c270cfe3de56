using DocuSign.EntityModels;
using DocuSign.Integrations.Encryption;
using Microsoft.Xrm.Sdk;
using System;
using System.Security.Cryptography;

namespace DocuSign
{
    /// <summary>
    /// Helpers shared by the request handlers and the relationship extensions.
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// True only for the option set values of docusign_environmentlist.
        /// </summary>
        public static bool IsValidEnvironment(OptionSetValue osv)
        {
            return osv != null && Enum.IsDefined(typeof(DocuSignAccountConfigModel.docuSignEnvironments), osv.Value);
        }

        /// <summary>
        /// Encrypts plainText under a freshly generated key; false when there is nothing to encrypt
        /// or a step fails.
        /// </summary>
        public static bool TryEncrypt(string plainText, out string encryptionKey, out string encryptedText)
        {
            encryptionKey = null;
            encryptedText = null;
            if (plainText.IsNullOrEmpty()) return false;
            try
            {
                string key = new CryptoKey(new AesManaged()).GenerateNewKey();
                Crypto crypto = new Crypto(new AesManaged());
                crypto.Init(key);
                encryptedText = crypto.Encrypt(plainText);
                encryptionKey = key;
            }
            catch (Exception)
            {
                encryptedText = null;
            }
            return !encryptedText.IsNullOrEmpty();
        }

        /// <summary>
        /// Reduces an account base url such as https://demo.docusign.net/restapi/v2/accounts/1703061
        /// to its REST root https://demo.docusign.net/restapi/v2; null when it is no absolute http(s) url.
        /// </summary>
        public static string ParseAndFormat(string baseUrl)
        {
            Uri uri;
            if (baseUrl.IsNullOrEmpty() || !Uri.TryCreate(baseUrl, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                return null;
            string path = uri.AbsolutePath;
            int accountsIndex = path.IndexOf("/accounts", StringComparison.OrdinalIgnoreCase);
            path = (accountsIndex >= 0) ? path.Substring(0, accountsIndex) : path;
            return uri.Scheme + "://" + uri.Authority + path.TrimEnd('/');
        }

        /// <summary>
        /// Appends the record id and the envelope id to the return url base as query parameters.
        /// </summary>
        public static string GetReturnUrl(string returnUrlBase, string recordId, string envelopeId)
        {
            string baseUrl = returnUrlBase ?? "";
            return baseUrl + (baseUrl.Contains("?") ? "&" : "?") + "id=" + Uri.EscapeDataString(recordId ?? "") + "&envelopeId=" + Uri.EscapeDataString(envelopeId ?? "");
        }

        /// <summary>
        /// Schema name of a one-to-many relationship, e.g. docusign_account_docusign_status.
        /// </summary>
        public static string BuildSchemaName(string prefix, string referencedEntity, string referencingEntity)
        {
            return prefix + "_" + referencedEntity + "_" + referencingEntity;
        }

        /// <summary>
        /// Schema name of the lookup that a relationship adds to docusign_status, e.g. docusign_parent_accountid.
        /// </summary>
        public static string BuildLookUpSchemaName(string prefix, string referencedEntity)
        {
            return prefix + "_parent_" + referencedEntity + "id";
        }
    }
}
