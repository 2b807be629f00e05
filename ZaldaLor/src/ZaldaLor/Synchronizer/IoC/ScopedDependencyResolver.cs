using System;
using System.Collections.Generic;
using System.Web.Http.Dependencies;
using Microsoft.Extensions.DependencyInjection;
namespace ZaldaLor.Synchronizer.IoC
{
    /// <summary>
    /// Web API resolver backed by a service provider; the root instance hands out child scopes.
    /// </summary>
    internal class ScopedDependencyResolver : IDependencyResolver
    {
        private readonly IServiceProvider serviceProvider;
        private readonly IServiceScope scope;

        internal ScopedDependencyResolver(IServiceScope scope) : this(scope.ServiceProvider)
        {
            this.scope = scope;
        }

        public ScopedDependencyResolver(IServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        }

        public object GetService(Type serviceType) => serviceProvider.GetService(serviceType);
        public IEnumerable<object> GetServices(Type serviceType) => serviceProvider.GetServices(serviceType);
        /// <summary>
        /// Each scope wraps a fresh child provider, so scoped services live until that scope is
        /// disposed.
        /// </summary>
        public IDependencyScope BeginScope() => new ScopedDependencyResolver(serviceProvider.CreateScope());
        /// <summary>
        /// Disposes the child scope this instance owns; the root instance owns no scope, and the
        /// root provider's lifetime is handled outside this class.
        /// </summary>
        public void Dispose() => scope?.Dispose();
    }
}
