// Stands in for the CRM server: what the server hands a plugin step through its service provider.
using Microsoft.Xrm.Sdk;
using System;

namespace Crm
{
    /// <summary>The execution context of one plugin step.</summary>
    public class PluginExecutionContext : IPluginExecutionContext
    {
        public int Stage { get; set; }
        public IPluginExecutionContext ParentContext { get; set; }
        public int Mode { get; set; }
        public int IsolationMode { get; set; } = 2;
        public int Depth { get; set; }
        public string MessageName { get; set; }
        public string PrimaryEntityName { get; set; }
        public Guid? RequestId { get; set; }
        public string SecondaryEntityName { get; set; } = "none";
        public ParameterCollection InputParameters { get; } = new ParameterCollection();
        public ParameterCollection OutputParameters { get; } = new ParameterCollection();
        public ParameterCollection SharedVariables { get; } = new ParameterCollection();
        public Guid UserId { get; set; }
        public Guid InitiatingUserId { get; set; }
        public Guid BusinessUnitId { get; set; }
        public Guid OrganizationId { get; set; }
        public string OrganizationName { get; set; }
        public Guid PrimaryEntityId { get; set; }
        public EntityImageCollection PreEntityImages { get; } = new EntityImageCollection();
        public EntityImageCollection PostEntityImages { get; } = new EntityImageCollection();
        public EntityReference OwningExtension { get; set; }
        public Guid CorrelationId { get; set; } = Guid.NewGuid();
        public bool IsExecutingOffline { get; set; }
        public bool IsOfflinePlayback { get; set; }
        public bool IsInTransaction { get; set; } = true;
        public Guid OperationId { get; set; }
        public DateTime OperationCreatedOn { get; set; } = DateTime.UtcNow;
    }

    /// <summary>Hands out services that act as a given user through the same pipeline.</summary>
    public class ServiceFactory : IOrganizationServiceFactory
    {
        readonly Organization _org;
        readonly int _depth;

        public ServiceFactory(Organization org, int depth)
        {
            _org = org;
            _depth = depth;
        }

        public IOrganizationService CreateOrganizationService(Guid? userId) => new OrganizationService(_org, userId ?? Guid.Empty, _depth);
    }

    /// <summary>Writes a step's traces to standard error.</summary>
    public class Tracing : ITracingService
    {
        public void Trace(string format, params object[] args) =>
            Console.Error.WriteLine(args == null || args.Length == 0 ? format : string.Format(format, args));
    }

    /// <summary>Answers the context, the service factory and the tracing service.</summary>
    public class ServiceProvider : IServiceProvider
    {
        readonly IPluginExecutionContext _context;
        readonly IOrganizationServiceFactory _factory;
        readonly ITracingService _tracing = new Tracing();

        public ServiceProvider(IPluginExecutionContext context, IOrganizationServiceFactory factory)
        {
            _context = context;
            _factory = factory;
        }

        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(IPluginExecutionContext)) return _context;
            if (serviceType == typeof(IOrganizationServiceFactory)) return _factory;
            if (serviceType == typeof(ITracingService)) return _tracing;
            // Any other service type gives null here; the real server also hands out further
            // services, such as IServiceEndpointNotificationService.
            return null;
        }
    }
}
