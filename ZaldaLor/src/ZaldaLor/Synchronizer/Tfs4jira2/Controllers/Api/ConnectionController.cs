/*
 * Offers two GET endpoints that report the deployment type of a TFS or Jira server at a given URL.
 * Each asks its health service, which gives back an Either of an error or a deployment type
 * string, and folds that into a DeploymentTypeResponse with one of its two properties filled. The
 * Jira check passes a NullAuth, so no credentials go with that request.
 */
using System.Web.Http;
using LanguageExt;
using ZaldaLor.Synchronizer.Common.Http;
using ZaldaLor.Synchronizer.Tfs4jira2.Models;
using ZaldaLor.Synchronizer.Tfs4jira2.Services;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api
{
    [RoutePrefix("api/connection")]
    [ExceptionLoggingFilter]
    public class ConnectionController : ApiController
    {
        private readonly TfsHealth tfsHealth;
        private readonly JiraHealth jiraHealth;

        public ConnectionController(TfsHealth tfsHealth, JiraHealth jiraHealth)
        {
            this.tfsHealth = tfsHealth;
            this.jiraHealth = jiraHealth;
        }

        [HttpGet]
        [Route("tfs/deployment-type")]
        public DeploymentTypeResponse TfsDeploymentType([FromUri] string url)
        {
            Either<DeploymentTypeError, string> deploymentTypeResult = tfsHealth.GetTfsDeploymentType(url);

            // Match calls the first lambda for the Right case, a deployment type string, and the
            // second for the Left case, an error.
            return deploymentTypeResult.Match(
                deploymentType => new DeploymentTypeResponse(deploymentType),
                error => new DeploymentTypeResponse(error))
                ;
        }

        [HttpGet]
        [Route("jira/deployment-type")]
        public DeploymentTypeResponse JiraDeploymentType([FromUri] string url)
        {
            Either<DeploymentTypeError, string> deploymentTypeResult = jiraHealth.GetJiraDeploymentType(url, new NullAuth());

            return deploymentTypeResult.Match(
                deploymentType => new DeploymentTypeResponse(deploymentType),
                error => new DeploymentTypeResponse(error))
                ;
        }
    }

    /// <summary>
    /// Each constructor fills one property, and the other keeps its default value, so a caller can
    /// tell success from failure by which property is set.
    /// </summary>
    public class DeploymentTypeResponse
    {
        public string deploymentType { get; }
        public DeploymentTypeError error { get; }

        public DeploymentTypeResponse(string deploymentType)
        {
            this.deploymentType = deploymentType;
        }

        public DeploymentTypeResponse(DeploymentTypeError error)
        {
            this.error = error;
        }
    }
}
