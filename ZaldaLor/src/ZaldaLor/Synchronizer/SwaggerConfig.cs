/*
 * Registers Swagger documentation and its UI on the global Web API configuration. Only actions of
 * the controllers named in SwaggerControllers are documented, all under one v1 description. The
 * spec declares an Authorization header key and pulls XML comments from the contracts file in bin.
 * The UI sends that header and loads an embedded script.
 */
using Swashbuckle.Application;
using System.Net.Http.Formatting;
using System.Reflection;
using System.Web.Http;
using System.Web.Http.Description;
using System;
using System.Collections.Generic;
using System.IO;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile;

namespace ZaldaLor.Synchronizer
{
    public class SwaggerConfig
    {
        /// <summary>
        /// Controllers are matched by full type name, so a controller not listed here is left out
        /// of the generated document.
        /// </summary>
        private static readonly IList<string> SwaggerControllers = new List<string>
        {
            typeof(ProfileConfigurationController).FullName,
            typeof(CheckinsConfigurationController).FullName
        };
        
        public static void Register()
        {
            var thisAssembly = typeof(SwaggerConfig).Assembly;
            GlobalConfiguration.Configuration
                .EnableSwagger(c =>
                {
                    // The version argument is ignored, so every allowed action lands in v1.
                    c.MultipleApiVersions((apiDesc, version) => AllowOnlySwaggerControllers(apiDesc), (builder) =>
                    {
                        builder.Version("v1", "TFS4JIRA REST API Profile Management")
                            .Description("Create, read, update and delete Synchronization Profiles.</br>" +
                                         "API uses Bearer authentication. 'Authorization' header should be set to 'Bearer your_token_value'.</br>" +
                                         "Token expiration time is controlled by profileRestApiJwtExpirationTimeSpan setting in Web.config</br>" +
                                         "Token secret is controlled by SYNCHRONIZER.APISECRETKEY setting in ApplicationSettings table and will be generated for you automatically.</br>" +
                                         "To invalidate all existing tokens just delete the row with SYNCHRONIZER.APISECRETKEY setting in ApplicationSettings.</br>" +
                                         "To generate a new bearer token visit <a id=\"bearer_token_id\" href=\"\">ApiToken page</a>");
                    });
                    c.PrettyPrint();
                    c.ApiKey("Bearer")
                        .Description("Bearer Authorization")
                        .Name("Authorization")
                        .In("header");
                    c.IncludeXmlComments(Path.Combine(AppContext.BaseDirectory, "bin/Synchronizer.WebApi.Contracts.xml"));
                    // Enums are shown by name, and false keeps their declared casing instead of
                    // camel case.
                    c.DescribeAllEnumsAsStrings(false);
                })
                .EnableSwaggerUi(c =>
                {
                    c.EnableApiKeySupport("Authorization", "header");
                    // The name must equal the manifest name of the embedded resource in this
                    // assembly.
                    c.InjectJavaScript(thisAssembly, "ZaldaLor.Synchronizer.Swagger.SwaggerUiCustomization.js");
                });
        }

        private static bool AllowOnlySwaggerControllers(ApiDescription apiDesc)
        {
            // This is an exact, case-sensitive string comparison against the listed full names.
            return SwaggerControllers.Contains(apiDesc.ActionDescriptor.ControllerDescriptor.ControllerType.FullName);
        }
    }
}
