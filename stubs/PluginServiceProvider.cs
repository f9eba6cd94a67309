// Stand-in for the Dynamics 365 platform: the service provider that the platform passes to
// IPlugin.Execute, with its organization service factory and tracing service.
using System;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;

namespace PlatformStandIn
{
    public class PluginServiceProvider : IServiceProvider
    {
        private readonly IPluginExecutionContext context;
        private readonly OrganizationServiceFactory factory;

        public TracingService Tracing { get; } = new TracingService();

        public PluginServiceProvider(InMemoryOrganizationService service, IPluginExecutionContext context)
        {
            this.context = context;
            factory = new OrganizationServiceFactory(service);
        }

        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(IPluginExecutionContext)) return context;
            if (serviceType == typeof(IOrganizationServiceFactory)) return factory;
            if (serviceType == typeof(ITracingService)) return Tracing;
            return null;
        }
    }

    public class OrganizationServiceFactory : IOrganizationServiceFactory
    {
        private readonly InMemoryOrganizationService service;

        public OrganizationServiceFactory(InMemoryOrganizationService service)
        {
            this.service = service;
        }

        /// <summary>The in-memory service acting as the given user.</summary>
        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            // A null user gives Guid.Empty here, not the system account the platform uses for
            // null, and no user's privileges apply either way.
            return service.ActingAs(userId.GetValueOrDefault());
        }
    }

    public class TracingService : ITracingService
    {
        public List<string> Lines { get; } = new List<string>();

        public void Trace(string format, params object[] args)
        {
            Lines.Add(args.Length == 0 ? format : string.Format(format, args));
        }
    }
}
