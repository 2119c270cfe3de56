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
    }
}
