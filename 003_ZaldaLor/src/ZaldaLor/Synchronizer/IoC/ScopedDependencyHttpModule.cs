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
                DisposeDependencyScope();
            };
        }

        /// <summary>
        /// Does nothing when no scope was stored under that key or the stored item is not an
        /// IDependencyScope.
        /// </summary>
        private static void DisposeDependencyScope()
        {
            (System.Web.HttpContext.Current.Items["ScopedDependencyResolver"] as System.Web.Http.Dependencies.IDependencyScope)?.Dispose();
        }

        public void Dispose()
        {

        }
    }
}
