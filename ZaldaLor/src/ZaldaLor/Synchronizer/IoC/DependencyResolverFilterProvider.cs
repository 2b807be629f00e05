/*
 * Web API filter provider that collects the usual action and controller filters. It swaps each
 * filter whose type is declared in this assembly for an instance resolved from the root dependency
 * resolver, keeping the original when the resolver returns null. Filters from other assemblies
 * pass through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace ZaldaLor.Synchronizer.IoC
{
    public class DependencyResolverFilterProvider : ActionDescriptorFilterProvider, IFilterProvider
    {
        /// <summary>
        /// Because the class re-lists IFilterProvider, calls through that interface reach this
        /// hiding method instead of the base one.
        /// </summary>
        public new IEnumerable<FilterInfo> GetFilters(System.Web.Http.HttpConfiguration configuration, HttpActionDescriptor actionDescriptor)
        {
            // Materialised once so the base lookup is not run again by both queries below.
            var baseResult = base.GetFilters(configuration, actionDescriptor).ToList();
            
            return baseResult
                .Where(x => FromThisAssembly(x.Instance))
                .Select(ReplaceFilterWithValueInContainer)
                .Union(baseResult.Where(x => !FromThisAssembly(x.Instance)));
        }

        private FilterInfo ReplaceFilterWithValueInContainer(FilterInfo filterInfo)
        {
            var filter = (IFilter)rootDependencyResolver.GetService(filterInfo.Instance.GetType()) ?? filterInfo.Instance;

            return new FilterInfo(filter, filterInfo.Scope);
        }

        private bool FromThisAssembly(object instance)
        {
            return instance != null && types.Contains(instance.GetType());
        }
        
        private readonly RootDependencyResolver rootDependencyResolver;
        /// <summary>
        /// Only filters whose exact runtime type is in this set get replaced.
        /// </summary>
        private static readonly ISet<Type> types = Assembly.GetExecutingAssembly().GetTypes().ToHashSet();

        internal DependencyResolverFilterProvider(RootDependencyResolver rootDependencyResolver)
        {
            this.rootDependencyResolver = rootDependencyResolver;
        }
    }
}
