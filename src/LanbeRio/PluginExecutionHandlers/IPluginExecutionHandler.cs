using Microsoft.Xrm.Sdk;

namespace DocuSign.LanbeRio.PluginExecutionHandlers
{
    /// <summary>
    /// Handles one shape of plugin execution (a message in a stage) for a plugin class.
    /// </summary>
    public interface IPluginExecutionHandler
    {
        void Execute(IPluginExecutionContext context, IOrganizationService service, ITracingService trace);
    }
}
