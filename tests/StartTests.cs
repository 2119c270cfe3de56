/*
 * Runs the "example" assembly's entry point in-process for one delete of a random docusign_entity
 * id against a new temporary org file, and checks that it returns exit code 1 and reports the
 * failure on standard error.
 */
using System;
using System.IO;
using Xunit;

namespace DocuSign.Tests
{
    /// <summary>The start (example/), doing the CRM server's part for one command.</summary>
    public class StartTests
    {
        [Fact]
        public void AFailureThatIsNoPluginErrorIsReportedAsAnError()
        {
            var error = new StringWriter();
            var standardError = Console.Error;
            // Standard error is redirected so the reported message can be read afterwards, and the
            // finally block restores it even if the invocation throws.
            Console.SetError(error);
            try
            {
                string orgFile = Path.Combine(Path.GetTempPath(), "org-" + Guid.NewGuid() + ".json");
                var start = System.Reflection.Assembly.Load("example").EntryPoint;
                // The entry point takes the argument array as its single parameter, and the fresh
                // GUID id should match no existing record.
                object exitCode = start.Invoke(null, new object[] { new[] { "--org", orgFile, "delete", "docusign_entity", Guid.NewGuid().ToString() } });
                Assert.Equal(1, exitCode);
            }
            finally
            {
                Console.SetError(standardError);
            }
            Assert.EndsWith("Does Not Exist", error.ToString().Trim());
        }
    }
}
