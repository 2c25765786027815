/*
 * Runs the example site behind nginx and FastCGI for the whole test class and drives it over HTTP.
 * The fixture starts both servers, polls until WhoAmI answers, and kills them on disposal. The
 * tests post logins with chosen cookies, form fields and X-Forwarded-For headers, then read the
 * plain-text lines that the login and the data handler echo back. The cookies found there are fed
 * to WhoAmI to see which user they carry.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Top.Service.Common.Header;
using Xunit;

namespace Top.Service.Common.Tests
{
    /// <summary>
    /// Serves example/ as example/start does: fastcgi-mono-server4 behind nginx on 127.0.0.1:8735.
    /// </summary>
    public class ExampleSiteFixture : IDisposable
    {
        /// <summary>
        /// Five directory levels above the test binaries.
        /// </summary>
        private readonly string m_site = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../example"));
        private readonly Process m_fastCgi;
        private readonly Process m_nginx;
        /// <summary>
        /// UseCookies is off, so a Cookie header added per request is sent unchanged and no cookie
        /// set by one test leaks into the next through the shared client.
        /// </summary>
        public readonly HttpClient Client = new HttpClient(new HttpClientHandler { UseCookies = false }) { BaseAddress = new Uri("http://127.0.0.1:8735/") };

        public ExampleSiteFixture()
        {
            Directory.CreateDirectory("/tmp/top-service-example");
            m_fastCgi = Start("fastcgi-mono-server4", "/applications=/:" + m_site + " /socket=tcp:127.0.0.1:9735");
            m_nginx = Start("nginx", "-p " + m_site + "/ -c nginx.conf -e stderr");
            // Retries the first request once a second until it succeeds; the filter stops catching
            // at attempt 60, so the 61st failure propagates and fails the fixture after about a
            // minute.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    Client.GetAsync("MobileService/WhoAmI.ashx").Result.EnsureSuccessStatusCode();
                    return;
                }
                catch (Exception) when (attempt < 60)
                {
                    Thread.Sleep(1000);
                }
            }
        }

        private static Process Start(string fileName, string arguments)
        {
            return Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false });
        }

        public void Dispose()
        {
            // nginx is stopped before the FastCGI server behind it; waiting on both the kill
            // command and the server means the fixture does not return before each process has
            // exited.
            foreach (Process server in new[] { m_nginx, m_fastCgi })
            {
                Start("kill", server.Id.ToString()).WaitForExit();
                server.WaitForExit();
            }
        }
    }

    public class ExampleSiteTests : IClassFixture<ExampleSiteFixture>
    {
        private const string FormUser = "Username=ann&Password=secret&Domain=DOM";
        private readonly HttpClient m_client;

        public ExampleSiteTests(ExampleSiteFixture fixture)
        {
            m_client = fixture.Client;
        }

        private string Send(HttpMethod method, string path, string cookie, string forwardedFor = null, string form = null)
        {
            var request = new HttpRequestMessage(method, path);
            if (cookie != null)
            {
                request.Headers.Add("Cookie", cookie);
            }
            if (forwardedFor != null)
            {
                request.Headers.Add("X-Forwarded-For", forwardedFor);
            }
            if (form != null)
            {
                request.Content = new StringContent(form, System.Text.Encoding.UTF8, "application/x-www-form-urlencoded");
            }
            HttpResponseMessage response = m_client.SendAsync(request).Result;
            string text = response.Content.ReadAsStringAsync().Result;
            // The response body becomes the assertion message, so a failing status shows what the
            // server answered.
            Assert.True(response.IsSuccessStatusCode, text);
            return text;
        }

        private string Login(string form, string cookie = null, string forwardedFor = null)
        {
            return Send(HttpMethod.Post, "Login.ashx", cookie, forwardedFor, form);
        }

        private string WhoAmI(string wcfCookie)
        {
            return Send(HttpMethod.Get, "MobileService/WhoAmI.ashx", wcfCookie == null ? null : "WcfL=" + wcfCookie);
        }

        private static string Value(string answer, string prefix)
        {
            // Single throws unless exactly one line starts with the prefix, so a missing or
            // repeated line fails the test; for example "service: WcfL=abc" with the prefix
            // "service: WcfL=" gives "abc".
            return answer.Split('\n').Single(line => line.StartsWith(prefix)).Substring(prefix.Length);
        }

        [Fact]
        public void LoginKeySendsThePostedUserToTheServiceAndTheDataHandler()
        {
            string answer = Login(FormUser + "&Key=Login");
            // The cookie set for the service, sent back as WcfL, must identify the posted domain
            // and user name joined by a backslash.
            Assert.Equal("DOM\\ann", WhoAmI(Value(answer, "service: WcfL=")));
            Assert.Equal(FormUser + "&Key=Login", Value(answer, "datahandler form: "));
            Assert.Equal("DOM\\ann", WhoAmI(Value(answer, "datahandler L: ")));
            // When the client sends no X-Forwarded-For the data handler sees the loopback address;
            // a supplied address is passed through unchanged.
            Assert.Equal("127.0.0.1", Value(answer, "datahandler X_FORWARDED_FOR: "));

            answer = Login(FormUser + "&Key=Login", forwardedFor: "192.0.2.7");
            Assert.Equal("192.0.2.7", Value(answer, "datahandler X_FORWARDED_FOR: "));
        }

        [Fact]
        public void OtherKeysTakeTheUserFromTheLCookie()
        {
            // The L cookie holds pipe-separated fields encrypted with the user code as secret;
            // these four fields give DOM2\bob, while the three-field cookie below yields an empty
            // WcfL value.
            string cookie = Crypto.EncryptStringAES("ACME|bob|pw|DOM2", ServiceUserInfo.GetUserCode());
            string answer = Login(FormUser + "&Key=Data", "L=" + cookie);
            Assert.Equal("DOM2\\bob", WhoAmI(Value(answer, "service: WcfL=")));
            // The L cookie reaches the data handler unchanged.
            Assert.Equal(cookie, Value(answer, "datahandler L: "));

            answer = Login(FormUser + "&Key=Data", "L=" + Crypto.EncryptStringAES("ACME|bob|pw", ServiceUserInfo.GetUserCode()));
            Assert.Equal("", Value(answer, "service: WcfL="));
        }

        [Fact]
        public void MobileLoginPostsOnlyItsKey()
        {
            // For the MobileLogin key the user fields of the form are dropped and only the key is
            // forwarded.
            Assert.Equal("Key=MobileLogin", Value(Login(FormUser + "&Key=MobileLogin"), "datahandler form: "));
        }

        [Fact]
        public void WithoutTheWcfCookieThereIsNoUser()
        {
            Assert.Equal("no user", WhoAmI(null));
        }
    }
}
