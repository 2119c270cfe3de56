using System;

namespace DocuSign
{
    /// <summary>
    /// Deployment settings of the plugin, read from the environment of the process that hosts it.
    /// </summary>
    public static class ConfigurationProperties
    {
        /// <summary>
        /// Host name of the partner service (DOCUSIGN_PARTNERS_HOSTNAME); "localhost" when unset.
        /// </summary>
        public static string PartnerHostName
        {
            get
            {
                string hostName = Environment.GetEnvironmentVariable("DOCUSIGN_PARTNERS_HOSTNAME");
                return hostName.IsNullOrEmpty() ? "localhost" : hostName;
            }
        }

        /// <summary>
        /// Key shared with the partner host (DOCUSIGN_ROTATION_KEY), in CryptoKey's format.
        /// </summary>
        public static string RotationKey
        {
            get { return Environment.GetEnvironmentVariable("DOCUSIGN_ROTATION_KEY"); }
        }
    }
}
