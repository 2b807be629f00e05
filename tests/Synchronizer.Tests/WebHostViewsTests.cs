/*
 * Requests every admin page over HTTP and checks that each answers 200 and shows a marker heading
 * or value. It runs first with no data, including unknown or malformed ids. It then adds a draft
 * sync profile and a check-ins configuration through the UI's own POST endpoints to see pages that
 * show them. Each item created is deleted in a finally block, so the shared host keeps the empty
 * state that other tests in the collection expect.
 */
using System;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Synchronizer.Tests
{
    /// <summary>Every page of the admin UI renders, through the program as the web host runs it.</summary>
    [Collection("web host")]
    public class WebHostViewsTests
    {
        private readonly WebHostFixture host;

        public WebHostViewsTests(WebHostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public void Each_page_renders_without_and_with_a_profile()
        {
            var anonymous = new WebSession(host.BaseUrl);
            AssertPage(anonymous, "Account/LogOn", "<h2>Log on</h2>");

            var session = host.SignIn();
            AssertPage(session, "Tfs/Index", "<h2>Synchronization profiles</h2>");
            AssertPage(session, "Tfs/Index/new", "<h2>New synchronization profile</h2>");
            AssertPage(session, "ProfileWizard/Index", "<h2>Profile wizard</h2>");
            // An id that isn't a GUID must still give a 200 page with an error heading, since
            // AssertPage fails on any other status.
            AssertPage(session, "ProfileWizard/Index/not-a-guid", "<h2>The profile can't be shown</h2>");
            AssertPage(session, "Checkins/Index", "<h2>Check-ins scanning</h2>");
            AssertPage(session, "Checkins/Index/new", "<h2>Check-ins scanning configuration</h2>");
            AssertPage(session, "Home/Index", "<h2>Synchronizer</h2>");
            AssertPage(session, "Home/About", "<h2>About</h2>");
            AssertPage(session, "Settings", "<h2>Settings</h2>");
            AssertPage(session, "Migration", "<h2>Migration to the cloud edition</h2>");
            AssertPage(session, "LoggingEvents", "<h2>Logging events</h2>");
            // Fresh random GUIDs match no profile, so these pages must show their not-found text.
            AssertPage(session, "Tfs/InitialSync/" + Guid.NewGuid(), "<h2>Initial synchronization: profile not found</h2>");
            AssertPage(session, "Tfs/Index/" + Guid.NewGuid(), "<p>Profile not found</p>");

            // The endpoint answers with JSON whose "guid" field identifies the new draft; the
            // wizard step is posted as 0.
            var guid = (string)JObject.Parse(session.PostText("Tfs/AddNewDraftSyncProfile", ("name", "Pages sync"), ("profilewizardstep", "0")))["guid"];
            try
            {
                AssertPage(session, "Tfs/Index", "Pages sync");
                AssertPage(session, "Tfs/Index/" + guid, "<h2>Profile: Pages sync</h2>");
                AssertPage(session, "Tfs/InitialSync/" + guid, "<h2>Initial synchronization: Pages sync</h2>");
                AssertPage(session, "ProfileWizard/Index/" + guid, "value=\"Pages sync\"");
                AssertPage(session, "SyncError/Index/" + guid, "Profile: Pages sync");
                // Passing the profile GUID in the query makes the configuration page offer the
                // copy-from-profile choice.
                AssertPage(session, "Checkins/Index/new?syncProfileGuid=" + guid, "name=\"copySyncProfileMode\"");
                AssertPage(session, $"Profiles/{guid}/mappings/links", guid);
            }
            finally
            {
                session.PostText("Tfs/DeleteSyncProfile", ("guid", guid));
            }

            // The URL is posted with a trailing slash while the checks below expect it without
            // one, so they also require the stored URL to lose that slash.
            var config = (string)JObject.Parse(session.PostText("Checkins/AddNewConfig", ("jiraurl", host.JiraUrl + "/"), ("password", "shared")))["guid"];
            try
            {
                AssertPage(session, "Checkins/Index", $"<td>{host.JiraUrl}</td>");
                AssertPage(session, "Checkins/Index/" + config, $"value=\"{host.JiraUrl}\"");
            }
            finally
            {
                session.PostText("Checkins/DeleteConfig", ("guid", config));
            }
        }

        private static void AssertPage(WebSession session, string path, string text)
        {
            var response = session.Get(path);
            var body = response.Content.ReadAsStringAsync().Result;
            // Assert.True with a message is used so a failure prints the path, status and whole
            // body rather than just two values.
            Assert.True(response.StatusCode == HttpStatusCode.OK, path + ": " + response.StatusCode + "\n" + body);
            Assert.True(body.Contains(text), path + " does not show " + text + "\n" + body);
        }
    }
}
