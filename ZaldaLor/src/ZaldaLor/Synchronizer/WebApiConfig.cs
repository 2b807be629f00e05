/*
 * Sets up Web API on the configuration it is given: the shared resolver, JSON-only formatting and
 * a filter provider drawn from the resolver. It also maps routes, adds global authorization and
 * authentication filters, and sets a global exception handler.
 */
using System.Web.Http;
using System.Web.Http.ExceptionHandling;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api;
using ZaldaLor.Synchronizer.Tfs4jira2.Auth;
using ZaldaLor.Synchronizer.IoC;

namespace ZaldaLor.Synchronizer
{
    public class WebApiConfig
    {
        internal static void Register(HttpConfiguration configuration, RootDependencyResolver rootDependencyResolver)
        {
            configuration.DependencyResolver = rootDependencyResolver;

            // With the XML formatter removed, content negotiation can no longer return XML.
            configuration.Formatters.Remove(configuration.Formatters.XmlFormatter);
            RegisterCustomFilterProvider(rootDependencyResolver);
            MapRoutes(configuration);

            // The global AuthorizeAttribute makes every API action require an authenticated user
            // unless the action is marked AllowAnonymous.
            configuration.Filters.Add(new AuthorizeAttribute());
            configuration.Filters.Add(rootDependencyResolver.GetService(typeof(AuthenticationFilter)) as AuthenticationFilter);
            configuration.Services.Replace(typeof(IExceptionHandler), new GlobalExceptionHandler());
        }

        private static void MapRoutes(HttpConfiguration configuration)
        {
            // Web API routes
            configuration.MapHttpAttributeRoutes();

            // This conventional route follows the attribute routes. The id may be left out, so
            // "api/Foo/Bar" maps to controller Foo and action Bar.
            configuration.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{action}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );
        }
        
        private static void RegisterCustomFilterProvider(RootDependencyResolver rootDependencyResolver)
        {
            // This edits GlobalConfiguration.Configuration, not the configuration argument. They
            // are the same object when Register runs inside GlobalConfiguration.Configure, as
            // Application_Start does.
            var configuration = GlobalConfiguration.Configuration;
            var filterProvider =
                new DependencyResolverFilterProvider(rootDependencyResolver);
            
                
            // Takes the place of the default action filter provider, so each action filter runs once.
            configuration.Services.RemoveAll(typeof(System.Web.Http.Filters.IFilterProvider), provider => provider is System.Web.Http.Filters.ActionDescriptorFilterProvider);
            configuration.Services.Add(typeof(System.Web.Http.Filters.IFilterProvider), filterProvider);
        }
    }
}
