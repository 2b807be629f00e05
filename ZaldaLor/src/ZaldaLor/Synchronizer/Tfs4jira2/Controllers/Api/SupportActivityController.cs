/*
 * Accepts a POST on the support-notifications route and passes it to the analytics client as an
 * event in the "support" category, with the event's ToString as its text. The action returns
 * nothing, so a successful call gets an empty response.
 */
using ZaldaLor.Synchronizer.Client;
using System.Web.Http;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api
{
    [RoutePrefix("api/profiles/notifications/support")]
    [ExceptionLoggingFilter]
    public class SupportActivityController : ApiController
    {
        private readonly IGoogleAnalyticsClient analyticsClient;

        public SupportActivityController(IGoogleAnalyticsClient analyticsClient)
        {
            this.analyticsClient = analyticsClient;
        }

        [HttpPost, Route]
        public void SendSupportEvent(SupportActivityEvent supportEvent)
        {
            analyticsClient.SendEvent("support", supportEvent.ToString());
        }
    }

    public class SupportActivityEvent
    {
        public string SupportType { get; set; }

        public string EventType { get; set; }

        public override string ToString()
        {
            // For example, SupportType "docs" and EventType "click" give "docs : click". Null
            // properties become empty text, giving " : ".
            return $"{SupportType} : {EventType}";
        }
    }
}
