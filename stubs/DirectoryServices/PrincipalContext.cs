// Stand-in for System.DirectoryServices.AccountManagement.PrincipalContext (the assembly is not in Mono): a domain
// reached over HTTP/JSON at http://{name} (name is the host, optionally with :port, of stubs/DirectoryServer).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace System.DirectoryServices.AccountManagement
{
    /// <summary>
    /// The directory a principal is looked up in. Opening it reads the domain's root entry, which needs no credentials
    /// (so an unreachable host fails here); lookups are made with the given credentials.
    /// </summary>
    public class PrincipalContext : IDisposable
    {
        private const int TimeoutInMilliseconds = 15000;

        private readonly string baseUrl;
        private readonly string userName;
        private readonly string password;

        internal string Name { get; }

        /// <summary>NetBIOS name of the domain, e.g. CORP in CORP\jdoe.</summary>
        internal string Domain { get; }

        internal string DnsDomain { get; }

        internal string UserName => userName;

        internal string Password => password;

        public PrincipalContext(ContextType contextType, string name, string userName, string password)
        {
            if (contextType != ContextType.Domain) throw new ArgumentException("Only a domain context is supported", nameof(contextType));
            if (string.IsNullOrEmpty(name)) throw new InvalidOperationException("The server could not be contacted: no domain host is given.");
            Name = name.Trim().TrimEnd('/');
            baseUrl = "http://" + Name;
            this.userName = userName;
            this.password = password;
            JObject root = (JObject)Get("/", null, null, out HttpStatusCode status);
            if (status != HttpStatusCode.OK) throw new InvalidOperationException("The directory refused the connection: " + root?["message"]);
            Domain = (string)root["domain"];
            DnsDomain = (string)root["dnsDomain"];
        }

        /// <summary>True when the directory accepts the user name and password.</summary>
        public bool ValidateCredentials(string userName, string password)
        {
            Get("/bind", userName, password, out HttpStatusCode status);
            if (status == HttpStatusCode.OK) return true;
            if (status == HttpStatusCode.Unauthorized) return false;
            throw new InvalidOperationException("The directory could not check the credentials (HTTP " + (int)status + ")");
        }

        /// <summary>User entries whose attribute equals the value, searched with the context's credentials.</summary>
        internal List<JObject> FindUsers(string attribute, string value)
        {
            string query = "/users?attribute=" + Uri.EscapeDataString(attribute) + "&value=" + Uri.EscapeDataString(value);
            JToken answer = Get(query, userName, password, out HttpStatusCode status);
            if (status != HttpStatusCode.OK) throw new InvalidOperationException("The directory search failed (HTTP " + (int)status + "): " + answer?["message"]);
            return answer.Cast<JObject>().ToList();
        }

        private JToken Get(string pathAndQuery, string user, string secret, out HttpStatusCode status)
        {
            var request = (HttpWebRequest)WebRequest.Create(baseUrl + pathAndQuery);
            request.Timeout = TimeoutInMilliseconds;
            request.ReadWriteTimeout = TimeoutInMilliseconds;
            if (!string.IsNullOrEmpty(user))
            {
                request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + (secret ?? "")));
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response is HttpWebResponse)
            {
                response = (HttpWebResponse)e.Response;
            }
            catch (WebException e)
            {
                throw new InvalidOperationException("The server could not be contacted: " + Name, e);
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                status = response.StatusCode;
                string body = reader.ReadToEnd();
                return body.Length == 0 ? null : JToken.Parse(body);
            }
        }

        public void Dispose()
        {
            // Each lookup is its own HTTP call; nothing stays open.
        }
    }
}
