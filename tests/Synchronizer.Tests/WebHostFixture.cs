/*
 * Starts the whole web application out of process for the "web host" collection. It copies the web
 * root into a new temp folder and starts the Jira, TFS and cloud servers in process on free ports.
 * It then rewrites the copy's Web.config, starts fastcgi-mono-server4 with nginx in front of it,
 * and polls the sign-in page until the application answers. Dispose stops nginx with its quit
 * signal, kills the started processes, disposes the in-process servers and deletes the run folder.
 * WebSession keeps one browser's cookies, and FreePort and WaitFor are helpers shared with other
 * fixtures and tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Synchronizer.Tests
{
    /// <summary>
    /// The program as ./start.sh hosts it: a copy of the web root in a temp folder (its own App_Data and database),
    /// fastcgi-mono-server4 and nginx on free loopback ports, with the Jira, TFS and cloud services stand-ins in-process
    /// (the copy's Web.config points the outside services at the last and turns the analytics consent on). Started once
    /// for the tests of the "web host" collection.
    /// </summary>
    public sealed class WebHostFixture : IDisposable
    {
        /// <summary>
        /// Resolved from the test output folder: four levels up, then into the web project, so the
        /// value depends on the build output layout.
        /// </summary>
        private static readonly string WebRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "../../../../ZaldaLor/src/ZaldaLor/Synchronizer"));

        /// <summary>
        /// Every started process, in start order. Dispose relies on the last one being nginx.
        /// </summary>
        private readonly List<Process> processes = new List<Process>();
        private readonly string runFolder;
        private readonly string nginxConf;

        public WebHostFixture()
        {
            // A new Guid per run keeps runs from sharing a folder.
            runFolder = Path.Combine(Path.GetTempPath(), "zaldalor-webhost-" + Guid.NewGuid().ToString("N"));
            Site = Path.Combine(runFolder, "site");
            // Build output, the log folder and config.sqlite are left out, so the copy starts
            // without the source's logs or database. CopyFolder also drops the .cs sources.
            CopyFolder(WebRoot, Site, path => !path.Contains("/obj") && !path.Contains("/App_Data/log") && !path.Contains("config.sqlite"));

            JiraPort = FreePort();
            // The Jira server is seeded from a JSON file next to the test assembly.
            Jira = new JiraServer.Server(JiraPort, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "jira-seed.json"));
            Jira.Start();
            // The TFS fixture is created directly here, not by xUnit, so Dispose below must
            // dispose it.
            Tfs = new TfsStandInFixture();
            Cloud = new CloudServices.Server(FreePort());
            Cloud.Start();

            // The outside services at the cloud stand-in, and the analytics consent the start-up copies into the database.
            var webConfig = Path.Combine(Site, "Web.config");
            // Plain text replacement: it takes effect only if Web.config holds exactly these
            // strings. Otherwise the file is written back unchanged.
            File.WriteAllText(webConfig, File.ReadAllText(webConfig)
                .Replace("http://127.0.0.1:8083", Cloud.BaseUrl)
                .Replace("key=\"analyticsOn\" value=\"false\"", "key=\"analyticsOn\" value=\"true\""));

            var webPort = FreePort();
            var fastCgiPort = FreePort();
            // FastCGI listens on its own loopback port, and nginx forwards every request to it.
            Start("fastcgi-mono-server4", $"/applications=/:{Site} /socket=tcp:127.0.0.1:{fastCgiPort}");
            nginxConf = Path.Combine(runFolder, "nginx.conf");
            // Every file nginx writes (pid, logs, temp bodies) goes into the run folder. "daemon
            // off" keeps the master in the foreground, so the started Process is the master
            // itself. The doubled braces are literal braces in the interpolated string.
            File.WriteAllText(nginxConf, $@"worker_processes 1;
daemon off;
pid {runFolder}/nginx.pid;
error_log {runFolder}/nginx-error.log;
events {{ worker_connections 64; }}
http {{
  access_log {runFolder}/nginx-access.log;
  client_body_temp_path {runFolder};
  fastcgi_temp_path {runFolder};
  client_max_body_size 50m;
  server {{
    listen 127.0.0.1:{webPort};
    root {Site};
    location / {{
      fastcgi_pass 127.0.0.1:{fastCgiPort};
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO """";
      fastcgi_param SCRIPT_FILENAME $document_root$fastcgi_script_name;
    }}
  }}
}}");
            // nginx is started last, which Dispose depends on.
            Start("nginx", $"-c {nginxConf}");
            BaseUrl = $"http://127.0.0.1:{webPort}/";

            // The first request starts the application (Application_Start, the workers, the database).
            using (var client = new HttpClient { Timeout = TimeSpan.FromMinutes(3) })
            {
                // The first request starts the application, so it is given a three-minute budget.
                var deadline = DateTime.UtcNow.AddMinutes(3);
                while (true)
                {
                    try
                    {
                        // A 200 for the sign-in page means the application is up; any other status
                        // loops again. Connection failures surface as AggregateException from
                        // .Result and are swallowed only before the deadline.
                        if (client.GetAsync(BaseUrl + "Account/LogOn").Result.StatusCode == HttpStatusCode.OK)
                        {
                            break;
                        }
                    }
                    catch (AggregateException) when (DateTime.UtcNow < deadline)
                    {
                    }
                    // Reached when answers keep coming without a 200 after the deadline has
                    // passed.
                    if (DateTime.UtcNow > deadline)
                    {
                        throw new InvalidOperationException("The web application did not start; see " + runFolder);
                    }
                    Thread.Sleep(500);
                }
            }
        }

        public string Site { get; }
        public string BaseUrl { get; }
        public int JiraPort { get; }
        public string JiraUrl => $"http://127.0.0.1:{JiraPort}";
        public JiraServer.Server Jira { get; }
        public TfsStandInFixture Tfs { get; }
        public CloudServices.Server Cloud { get; }

        /// <summary>A browser session signed in as the shipped admin user.</summary>
        public WebSession SignIn(string user = "admin", string password = "admin")
        {
            // A successful sign-in answers with a 302 Found, which WebSession does not follow, so
            // the session cookie stays in its container.
            var session = new WebSession(BaseUrl);
            var response = session.Post("Account/LogOn", ("UserName", user), ("Password", password));
            if (response.StatusCode != HttpStatusCode.Found)
            {
                throw new InvalidOperationException("Sign-in failed: " + response.StatusCode);
            }
            return session;
        }

        public void Dispose()
        {
            // Killing nginx's master would leave its worker listening: stop it as start.sh does.
            Process.Start(new ProcessStartInfo("nginx", $"-c {nginxConf} -s quit") { UseShellExecute = false })?.WaitForExit();
            // Gives nginx, the last process, up to 10 seconds to exit after the quit signal before
            // the kills below.
            processes.Last().WaitForExit(10000);
            foreach (var process in processes)
            {
                // Kill throws InvalidOperationException for a process that has already exited;
                // that case is ignored.
                try { process.Kill(); } catch (InvalidOperationException) { }
            }
            Jira.Dispose();
            Tfs.Dispose();
            Cloud.Dispose();
            // If files are still in use, the folder is left behind rather than failing teardown.
            try { Directory.Delete(runFolder, true); } catch (IOException) { }
        }

        private void Start(string program, string arguments)
        {
            // Output and error are redirected and drained into empty handlers, so a full pipe
            // buffer cannot block the child process.
            var info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            var process = Process.Start(info);
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            processes.Add(process);
        }

        /// <summary>Whether the condition holds within the given seconds (asked every 200 ms).</summary>
        internal static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            // The condition is asked once more after the loop, so a condition that turns true at
            // the deadline still counts. With the default 20 seconds, that is about 100 checks.
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(200);
            }
            return condition();
        }

        /// <summary>A loopback port free at the time of asking.</summary>
        internal static int FreePort()
        {
            // Port 0 lets the operating system pick a free port. The listener stops at once, so
            // another process may take the port before the caller binds it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static void CopyFolder(string from, string to, Func<string, bool> include)
        {
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // The relative path keeps its leading slash, so "to + relative" joins correctly
                // and the filters can match on "/obj".
                var relative = file.Substring(from.Length).Replace('\\', '/');
                // Skips C# sources; views end in .cshtml, not .cs, so they are copied.
                if (!include(relative) || (relative.EndsWith(".cs") && !relative.EndsWith(".cshtml")))
                {
                    continue;
                }
                var target = to + relative;
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Copies without overwrite; the target folder is new.
                File.Copy(file, target);
            }
        }
    }

    /// <summary>Cookies of one signed-in (or anonymous) browser; redirects are not followed.</summary>
    public sealed class WebSession
    {
        private readonly HttpClient client;

        public WebSession(string baseUrl)
        {
            // With redirects off, callers see the 302 answers themselves, and the cookie container
            // carries the session between requests.
            client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false })
            {
                BaseAddress = new Uri(baseUrl),
                Timeout = TimeSpan.FromMinutes(2)
            };
        }

        public HttpClient Client => client;

        /// <summary>
        /// Blocks on .Result because the tests are synchronous.
        /// </summary>
        public HttpResponseMessage Get(string path) => client.GetAsync(path).Result;

        /// <summary>
        /// Sends the fields as a URL-encoded form; giving the same name more than once sends a list
        /// of values.
        /// </summary>
        public HttpResponseMessage Post(string path, params (string Name, string Value)[] form) =>
            client.PostAsync(path, new FormUrlEncodedContent(form.Select(f => new KeyValuePair<string, string>(f.Name, f.Value)))).Result;

        public string GetText(string path) => Get(path).Content.ReadAsStringAsync().Result;

        public string PostText(string path, params (string Name, string Value)[] form) => Post(path, form).Content.ReadAsStringAsync().Result;
    }

    /// <summary>
    /// Every test class marked [Collection("web host")] shares one WebHostFixture, started before
    /// the first test and disposed after the last.
    /// </summary>
    [CollectionDefinition("web host")]
    public class WebHostCollection : ICollectionFixture<WebHostFixture>
    {
    }
}
