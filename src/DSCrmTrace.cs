/*
 * Turns trace calls into records of the docusign_trace entity when logging is enabled, and
 * otherwise hands them to the platform tracing service unchanged. The constructor takes the
 * platform tracer, the execution context and an organization service for the calling user from the
 * service provider; both Trace overloads use these later. Both overloads build a record name from
 * the context and pass the formatted message to Log, which creates the record. If that create
 * fails, the error goes to the platform tracer instead.
 */
namespace DocuSign
{
    using System;
    using Microsoft.Xrm.Sdk;

    /// <summary>
    /// Provides a tracing service for DocuSign codebase which can augment traces with more information
    /// AND call the native service trace service - so we can just swap this implementation into a use-where-required
    /// </summary>
    public class DSCrmTrace : ITracingService
    {
        /// <summary>
        /// Created for the context's UserId, so trace records are created with the calling user's
        /// rights.
        /// </summary>
        private IOrganizationService _service;
        private ITracingService _traceService;
        private IPluginExecutionContext _context;
        /// <summary>
        /// Fixed at construction: true sends every Trace call to Log; false sends it to the
        /// platform tracer.
        /// </summary>
        private bool _canLog;

        public DSCrmTrace() { }

        public DSCrmTrace(IServiceProvider serviceProvider, bool bLoggingEnabled)
        {
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            this._traceService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            this._context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            _service = factory.CreateOrganizationService(_context.UserId);
            _canLog = bLoggingEnabled;
        }

        /// <summary>
        /// The record name here reads entity-message--Stage_n-Depth_n-InTransaction_bool, for
        /// example "account-Create--Stage_20-Depth_1-InTransaction_True".
        /// </summary>
        public void Trace(string message, params object[] args)
        {
            if (_canLog)
            {
                // When logging is on, the record goes into the trace entity with the args applied
                // as the platform tracer applies them; the category is always Exception on this
                // overload.
                var logName = $"{_context.PrimaryEntityName}-{_context.MessageName}--Stage_{_context.Stage.ToString()}-Depth_{_context.Depth.ToString()}-InTransaction_{_context.IsInTransaction.ToString()}";
                Log(logName, DocuSignIssueCategory.Exception, args.IsNullOrEmpty() ? message : string.Format(message, args));
            }
            else
            {
                _traceService.Trace(message, args);
            }
        }

        public void Trace(string message, DocuSignIssueCategory issueCategory, params object[] args)
        {
            if (_canLog)
            {
                // This overload uses a shorter name without depth or transaction, for example
                // "account--Create-Stage20", and keeps the category the caller passed.
                var logName = $"{_context.PrimaryEntityName}--{_context.MessageName}-Stage{_context.Stage.ToString()}";
                Log(logName, issueCategory, args.IsNullOrEmpty() ? message : string.Format(message, args));
            }
            else
            {
                // Without logging, issueCategory is dropped, because the platform tracer takes
                // only the message and args.
                _traceService.Trace(message, args);
            }
        }

        /// <summary>
        /// The category goes in as an option set whose value is the enum member's integer, so the
        /// enum values must match the entity's option values.
        /// </summary>
        public void Log(string logName, DocuSignIssueCategory category, string message)
        {
            Entity entity = new Entity
            {
                LogicalName = "docusign_trace",
                ["docusign_name"] = logName,
                ["docusign_issuecategory"] = new OptionSetValue(Convert.ToInt32(category)),
                ["docusign_issuedescription"] = message,
            };
            // A failed create is caught and written to the platform tracer, so a Trace call never
            // throws to its caller because logging failed.
            try
            {
                _service.Create(entity);
            }
            catch (Exception ex)
            {
                _traceService.Trace("Function: DSCrmTrace.Trace error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Each member's integer is stored directly as the docusign_issuecategory option set value.
        /// </summary>
        public enum DocuSignIssueCategory
        {
            Error = 506100011,
            Exception = 506100010,
            PluginError = 506100009,
            EntityTrace = 506100008,
            Information = 506100007,
            Warning = 506100006,
            CRMPrivilege = 506100005,
            CRMAPI = 506100004,
            DocuSignAPI = 506100003,
            CRMAuthError = 506100002,
            DocusignAuthError = 506100001,
            InternalServerError = 506100000
        }
    }

}
