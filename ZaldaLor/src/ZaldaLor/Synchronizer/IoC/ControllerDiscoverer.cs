/*
 * Registers every exported concrete MVC or Web API controller type from the executing assembly
 * with scoped lifetime, so the container builds one controller instance per scope.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Web.Http.Controllers;
using System.Web.Mvc;
using Microsoft.Extensions.DependencyInjection;
namespace ZaldaLor.Synchronizer.IoC
{
    internal static class ControllerDiscoverer
    {
        public static IServiceCollection AddControllers(this IServiceCollection services)
        {
            foreach (var controller in Assembly.GetExecutingAssembly().GetExportedTypes().Where(x => IsController(x)))
                services.AddScoped(controller);
            return services;
        }

        private static bool IsController(Type type) =>
            !type.IsAbstract
            && !type.IsGenericParameter
            && (typeof(IController).IsAssignableFrom(type) || typeof(IHttpController).IsAssignableFrom(type));
    }
}
