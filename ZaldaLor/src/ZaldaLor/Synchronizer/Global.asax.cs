/*
 * Starts the web application. On start it can relax certificate checks, builds one
 * RootDependencyResolver for both Web API and MVC, copies a Web.config value into the analytics
 * store, and starts every registered IWorker. At application end it flushes analytics, using the
 * MVC resolver that was set during start. After each request, an AJAX call that forms
 * authentication redirected gets a 401 in place of the 302.
 */
using System;
using System.Configuration;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Web;
using System.Web.Http;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.Security;
using log4net;
using ZaldaLor.Synchronizer.Analytics;
using ZaldaLor.Synchronizer.Common.Workers;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.IoC;
using ZaldaLor.Synchronizer.Services.Analytics;

namespace ZaldaLor.Synchronizer
{
    // Note: For instructions on enabling IIS6 or IIS7 classic mode,
    // visit http://go.microsoft.com/?LinkId=9394801

    public class MvcApplication : HttpApplication
    {
        protected void Application_Start()
        {
            // The setting is compared to "true" without regard to case. A missing or empty value,
            // or any other value, leaves the default certificate validation in place.
            var allowAnyCertificate = ConfigurationManager.AppSettings.Get("allowAnyCertificate");
           
            if (!string.IsNullOrEmpty(allowAnyCertificate) && allowAnyCertificate.ToLowerInvariant().Equals("true"))
            {
                InstallSelfSignedSslValidator();
            }

            var rootDependencyResolver = new RootDependencyResolver();
            
            RegisterApiConfiguration(rootDependencyResolver);
            RegisterMvcConfiguration(RouteTable.Routes, rootDependencyResolver);
            // Application_End later reads DependencyResolver.Current, so the analytics flush there
            // relies on this call having run.
            DependencyResolver.SetResolver(rootDependencyResolver);

            // Called before the workers are started, so the Web.config value is written to the
            // database first.
            BeforeStartSetup(rootDependencyResolver);

            var log = LogManager.GetLogger("Synchronizer Application");
            log.InfoFormat("Starting Synchronizer version: {0} ({1})", BuildInfo.Version, BuildInfo.BuildNumber);
            
            // Run is called on each resolved worker in turn with CancellationToken.None. Nothing
            // here awaits or keeps what Run returns.
            foreach (var worker in rootDependencyResolver.GetServices(typeof(IWorker)))
            {
                ((IWorker)worker).Run(CancellationToken.None);
            }
        }

        private void BeforeStartSetup(RootDependencyResolver rootDependencyResolver)
        {
            var analyticsDbAndWebConfigSynchronizer = (IAnalyticsDbAndWebConfigSynchronizer)rootDependencyResolver.GetService(typeof(IAnalyticsDbAndWebConfigSynchronizer));
            analyticsDbAndWebConfigSynchronizer.UpdateDbWithWebConfigValue();
        }

        protected void Application_StartRequest()
        {
            var x = this.Context.Request;
        }
        
        protected void Application_End()
        {
            var log = LogManager.GetLogger("Synchronizer Application");
            log.Info("Synchronizer Application End");
            
            var analytics = DependencyResolver.Current?.GetService<IAnalytics>();
            
            // If either the resolver or the analytics service is null, the method logs this and
            // returns without flushing.
            if (analytics == null)
            {
                log.Debug("Unable to resolve Analytics service");
                return;
            }
            
            analytics.Flush(CancellationToken.None).SynchronouslyGetResult();
        }

        protected void Application_EndRequest()
        {
            var httpContext = new HttpContextWrapper(Context);
            // IsAjaxRequest is an extension on HttpRequestBase, which is why the context is
            // wrapped. For example, an XHR that forms authentication answers with a 302 to the
            // login page leaves here as a 401, so script callers get a status they can test.
            if (FormsAuthentication.IsEnabled && httpContext.Response.StatusCode == 302 && httpContext.Request.IsAjaxRequest())
            {
                httpContext.Response.Clear();
                httpContext.Response.StatusCode = 401;
            }
        }

        private static void RegisterGlobalFilters(GlobalFilterCollection filters)
        {
            filters.Add(new HandleErrorAttribute());
        }

        private static void RegisterApiConfiguration(RootDependencyResolver rootDependencyResolver)
        {
            GlobalConfiguration.Configure(configuration => WebApiConfig.Register(configuration, rootDependencyResolver));
        }

        private void RegisterMvcConfiguration(RouteCollection routes, RootDependencyResolver rootDependencyResolver)
        {
            RegisterGlobalFilters(GlobalFilters.Filters);
            AreaRegistration.RegisterAllAreas();

            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");

            routes.MapRoute("Profiles/mappings/links", "Profiles/{guid}/mappings/links",
                new { controller = "Profiles", action = "MappingsLinks" });
            // This route must come before Default. Here "Profiles/1234/Edit" binds guid=1234 and
            // action=Edit, whereas Default would read action=1234 and id=Edit.
            routes.MapRoute("Profiles", "Profiles/{guid}/{action}",
                new { controller = "Profiles" });

            routes.MapRoute(
                "Default",
                "{controller}/{action}/{id}",
                new { controller = "Tfs", action = "Index", id = UrlParameter.Optional });
        }

        private void InstallSelfSignedSslValidator()
        {
            ServicePointManager.ServerCertificateValidationCallback =
                (sender, cert, chain, errors) =>
                    errors == SslPolicyErrors.None || errors == SslPolicyErrors.RemoteCertificateChainErrors;
        }
    }
}
