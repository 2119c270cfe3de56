/*
 * Tests the validatememberaccountstatus request through helpers imported statically from Org. Each
 * test opens an org, stores a configuration as Admin and sends the request as Sender or Admin. The
 * assembly attribute turns off parallel test runs, so the one test that changes a process-wide
 * environment variable cannot affect the others.
 */
using Microsoft.Xrm.Sdk;
using System;
using Xunit;
using static DocuSign.Tests.Org;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DocuSign.Tests
{
    /// <summary>validatememberaccountstatus against the partner host's stand-in, through the pipeline.</summary>
    public class ValidateMemberAccountStatusTests
    {
        [Fact]
        public void AValidConfigurationGetsTheMembersStatus()
        {
            var org = Open();
            org.As(Admin).CreateValidConfiguration();
            // The answer reports the member's status and the user id the request is made for,
            // which should equal OwnerUserId.
            var answer = Json(org.As(Sender).Request("validatememberaccountstatus"));
            Assert.Equal("active", answer.GetProperty("status").GetString());
            Assert.Equal(OwnerUserId, answer.GetProperty("userId").GetString());
        }

        [Fact]
        public void AWrongStoredApiPasswordIsRefusedForTheAdministrator()
        {
            var org = Open();
            // Only the stored API password differs from a valid configuration, so the refusal
            // comes from that value.
            org.As(Admin).CreateValidConfiguration(apiPassword: "not-the-api-password");
            var refused = Assert.Throws<InvalidPluginExecutionException>(() => org.As(Admin).Request("validatememberaccountstatus"));
            Assert.EndsWith("Please contact your administrator.", refused.Message);
        }

        [Fact]
        public void ThePartnerHostLocalhostIsRefusedBeforeAnyCall()
        {
            var org = Open();
            org.As(Admin).CreateValidConfiguration();
            // The current value is kept so the finally block can put it back, because environment
            // variables are shared across the whole process.
            string partnerHost = Environment.GetEnvironmentVariable("DOCUSIGN_PARTNERS_HOSTNAME");
            Environment.SetEnvironmentVariable("DOCUSIGN_PARTNERS_HOSTNAME", "localhost");
            try
            {
                // The refusal message names the rejected host as `localhost'.
                Assert.Contains("`localhost'", Assert.Throws<InvalidPluginExecutionException>(() => org.As(Admin).Request("validatememberaccountstatus")).Message);
            }
            finally
            {
                Environment.SetEnvironmentVariable("DOCUSIGN_PARTNERS_HOSTNAME", partnerHost);
            }
        }
    }
}
