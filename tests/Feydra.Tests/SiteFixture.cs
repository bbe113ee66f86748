/*
 * Starts the example site for the web tests and gives them request helpers. The constructor copies
 * the example folder, minus data, build and generated folders, into a temporary site, runs
 * start.sh through bash on two free loopback ports and polls until both accept connections. Send,
 * Get and AcceptEula drive the site over HTTP, FindUser and WaitForLog read its files, and Dispose
 * stops the script before deleting the copy.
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
using Cyrebex.Feydra.Contracts.User.Data;
using Cyrebex.Feydra.Engine.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cyrebex.Feydra.Tests
{
    /// <summary>
    /// Starts the example site as the README does, in a temporary copy of example/ on free
    /// loopback ports, and stops it again.
    /// </summary>
    public class SiteFixture : IDisposable
    {
        private Process _process;
        private HttpClient _client;

        public SiteFixture() : this(null)
        {
        }

        protected SiteFixture(string webConfig)
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up to the folder holding Feydra.sln; if none exists the root becomes null and
            // Path.Combine throws ArgumentNullException.
            while (!File.Exists(Path.Combine(root, "Feydra.sln")))
                root = Path.GetDirectoryName(root);
            Site = new TestEnvironment(Path.Combine(Path.GetTempPath(), "feydra-site-" + Guid.NewGuid().ToString("N")));
            foreach (var file in Directory.GetFiles(Path.Combine(root, "example"), "*", SearchOption.AllDirectories))
            {
                // Cuts the root and /example/ off: /repo/example/Views/web.config gives
                // Views/web.config.
                var relative = file.Substring(root.Length + "/example/".Length);
                // Leaving these out starts the site without users or settings, so start-up must
                // write the area's files itself.
                if (new[] { "bin/", "App_Data/", "Areas/Feydra/", "FeydraRoot/" }.Any(relative.StartsWith))
                    continue;
                Directory.CreateDirectory(Path.GetDirectoryName(Site.MapPath(relative)));
                File.Copy(file, Site.MapPath(relative));
            }
            // The fixture's own web.config, from the test project folder, overwrites the
            // example's.
            if (webConfig != null)
                File.Copy(Path.Combine(root, "tests", "Feydra.Tests", webConfig), Site.MapPath("web.config"), true);

            // Each port is bound at port 0, read back and released for the servers to take.
            int port = FreePort(), fastCgiPort = FreePort();
            // The command runs start.sh under exec with its output sent to start.log in the site
            // folder; the variables carry the repository, the site and both ports.
            var start = new ProcessStartInfo("bash", "-c 'exec \"$FEYDRA_ROOT/start.sh\" > \"$FEYDRA_SITE/start.log\" 2>&1'") { UseShellExecute = false };
            start.EnvironmentVariables["FEYDRA_ROOT"] = root;
            start.EnvironmentVariables["FEYDRA_SITE"] = Site.Root;
            start.EnvironmentVariables["FEYDRA_PORT"] = port.ToString();
            start.EnvironmentVariables["FEYDRA_FASTCGI_PORT"] = fastCgiPort.ToString();
            start.EnvironmentVariables["FEYDRA_NO_BUILD"] = "1";
            _process = Process.Start(start);
            // Redirects are not followed so tests can read Location, and no cookies are kept, so a
            // request carries only the cookie a test passes.
            _client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { BaseAddress = new Uri("http://127.0.0.1:" + port), Timeout = TimeSpan.FromMinutes(2) };
            // Waits for both servers without a request, so that a test's own first requests start
            // the add-on.
            for (int i = 0; i < 120 && !(Listening(port) && Listening(fastCgiPort)); i++)
                Thread.Sleep(500);
        }

        public TestEnvironment Site { get; private set; }

        public HttpResponseMessage Send(string path, string cookie = null, params string[] form)
        {
            var request = new HttpRequestMessage(form.Length == 0 ? HttpMethod.Get : HttpMethod.Post, path);
            // Any field makes the request a POST; each field splits at its first '=', so
            // FirstName= posts an empty value, and a field without '=' throws
            // IndexOutOfRangeException.
            if (form.Length != 0)
                request.Content = new FormUrlEncodedContent(form.Select(f => f.Split(new[] { '=' }, 2)).Select(f => new KeyValuePair<string, string>(f[0], f[1])));
            if (cookie != null)
                request.Headers.Add("Cookie", cookie);
            try
            {
                return _client.SendAsync(request).Result;
            }
            catch (AggregateException)
            {
                // A failed connection or the two-minute timeout surfaces from Result as
                // AggregateException and becomes a 502, so the test fails on the status.
                return new HttpResponseMessage(HttpStatusCode.BadGateway);
            }
        }

        public string Get(string path, string cookie = null)
        {
            var response = Send(path, cookie);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }

        public void AcceptEula()
        {
            // Posts the agreement and expects the redirect back to /Feydra; with no Location
            // header this throws NullReferenceException.
            Assert.Equal("/Feydra", Send("/Feydra/FyEula/Acknowledge", null, "EulaAcknowledged=true").Headers.Location.OriginalString);
        }

        public UserDetails AddUser(string username)
        {
            // Accepted first because every add-on page sends you to the agreement until then.
            AcceptEula();
            Assert.Equal(HttpStatusCode.Redirect, Send("/Feydra/FyUser/Add", null, "Username=" + username, "FirstName=First " + username, "LastName=Last").StatusCode);
            return FindUser(username);
        }

        public UserDetails FindUser(string username)
        {
            // Reads the users file directly with an exact-case match, giving null when absent.
            return new UserData(Site, new TestLogger()).Retrieve("Users.dat").SingleOrDefault(u => u.Username == username);
        }

        /// <summary>
        /// The add-on writes its log in batches; waits until the text is there.
        /// </summary>
        public string WaitForLog(string text)
        {
            var logFile = Path.Combine(Site.DataFolder, "Log", string.Format("Feydra{0:yyyyMMdd}.log", DateTime.Now));
            // Up to 50 tries 200 ms apart, about 10 seconds; the file text is returned either way,
            // or an empty string with no file, and callers assert on it.
            for (int i = 0; i < 50 && !(File.Exists(logFile) && File.ReadAllText(logFile).Contains(text)); i++)
                Thread.Sleep(200);
            return File.Exists(logFile) ? File.ReadAllText(logFile) : "";
        }

        private static bool Listening(int port)
        {
            try
            {
                new TcpClient("127.0.0.1", port).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            _client.Dispose();
            // SIGTERM to the started process, then up to 20 seconds for it to exit before the site
            // folder is deleted.
            Process.Start("kill", "-TERM " + _process.Id).WaitForExit();
            _process.WaitForExit(20000);
            Site.Dispose();
        }
    }

    /// <summary>
    /// The example site with a web.config that leaves runAllManagedModulesForAllRequests out.
    /// </summary>
    public class MisconfiguredSiteFixture : SiteFixture
    {
        public MisconfiguredSiteFixture() : base("misconfigured.web.config")
        {
        }
    }

    /// <summary>
    /// Test classes in the site collection share one SiteFixture started once; classes with
    /// IClassFixture get a site of their own.
    /// </summary>
    [CollectionDefinition("site")]
    public class SiteCollection : ICollectionFixture<SiteFixture>
    {
    }
}
