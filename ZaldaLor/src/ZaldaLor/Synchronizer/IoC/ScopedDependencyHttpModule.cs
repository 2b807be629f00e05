using System.Web;
using HttpApplication = System.Web.HttpApplication;
namespace ZaldaLor.Synchronizer.IoC
{
    /// <summary>
    /// Disposes the per-request dependency scope stored under "ScopedDependencyResolver" in the
    /// request items when the request ends.
    /// </summary>
    internal class ScopedDependencyHttpModule : IHttpModule
    {
        public void Init(HttpApplication context)
        {
            context.EndRequest += (sender, args) =>
            {
                DisposeDependencyScope(((HttpApplication)sender).Context);
            };
        }

        /// <summary>
        /// Does nothing when no scope was stored under that key or the stored item is not an
        /// IDependencyScope. The request's own context is used: after an asynchronous action
        /// HttpContext.Current is not set on the thread that ends the request.
        /// </summary>
        private static void DisposeDependencyScope(HttpContext httpContext)
        {
            (httpContext.Items["ScopedDependencyResolver"] as System.Web.Http.Dependencies.IDependencyScope)?.Dispose();
        }

        public void Dispose()
        {

        }
    }
}
