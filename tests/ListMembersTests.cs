/*
 * Checks how XmlReader fetches a members document through XmlTwitterResolver, using a real HTTP
 * server on the loopback address. serve finds a free port, starts an HttpListener there and
 * answers each request on a background task. The answer carries the status chosen for that request
 * and always the same members XML. Each request's Authorization header is recorded in
 * authorizations. The tests then read the ids through readMemberIds and, after the listener is
 * disposed, check how many requests arrived and what they carried.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Xunit;

namespace elvaza.Tests
{
    // The list members call of Window1.EnumerateListMemberID, against a server on this machine
    public class ListMembersTests
    {
        /// <summary>
        /// next_cursor is 0, and readMemberIds asserts this, so one response holds the whole list.
        /// </summary>
        const string MembersXml = "<users_list><users><user><id>11</id></user><user><id>22</id></user></users><next_cursor>0</next_cursor></users_list>";

        /// <summary>
        /// Shared by the server task and the test thread, hence the lock around each Add; xUnit
        /// makes a new instance for each test, so every test starts with an empty list.
        /// </summary>
        readonly List<string> authorizations = new List<string>();

        string[] readMemberIds(string url)
        {
            using (var reader = XmlReader.Create(url, new XmlReaderSettings
            {
                XmlResolver = new XmlTwitterResolver { userName = "viewer", passWord = "pa:ss" }
            }))
            {
                XElement resp = XElement.Load(reader);
                Assert.Equal("0", resp.Element("next_cursor").Value);
                return (from x in resp.Descendants("user") select (String)x.Element("id")).ToArray();
            }
        }

        // Serves one request after another: the n-th gets status(n) and the members document
        HttpListener serve(Func<int, int> status, out string url)
        {
            // Port 0 makes the OS choose a free port; the probe is stopped so HttpListener can
            // bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            Task.Run(async () =>
            {
                for (int n = 0; ; n++)
                {
                    HttpListenerContext context;
                    // Disposing the listener at the end of a test makes GetContextAsync throw,
                    // which ends this loop.
                    try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                    lock (authorizations) { authorizations.Add(context.Request.Headers["Authorization"]); }
                    // The body is written even for a 401.
                    context.Response.StatusCode = status(n);
                    byte[] body = Encoding.UTF8.GetBytes(MembersXml);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            return listener;
        }

        [Fact]
        public void MembersAreReadWithBasicAuthorization()
        {
            using (serve(n => 200, out string url))
            {
                Assert.Equal(new[] { "11", "22" }, readMemberIds(url + "members.xml?cursor=-1"));
            }
            // Basic authorization is "Basic " plus base64 of "user:password", and the colon inside
            // the password stays as it is.
            Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("viewer:pa:ss")), Assert.Single(authorizations));
        }

        [Fact]
        public void UnauthorizedIsRetriedWithANewRequest()
        {
            using (serve(n => n == 0 ? 401 : 200, out string url))
            {
                Assert.Equal(new[] { "11", "22" }, readMemberIds(url + "members.xml?cursor=-1"));
            }
            // One 401 and then one 200 make two requests.
            Assert.Equal(2, authorizations.Count);
        }

        [Fact]
        public void AlwaysUnauthorizedEndsInWebException()
        {
            using (serve(n => 401, out string url))
            {
                Assert.Throws<WebException>(() => readMemberIds(url + "members.xml?cursor=-1"));
            }
            // The test expects exactly five requests, all answered 401, before the WebException.
            Assert.Equal(5, authorizations.Count);
        }
    }
}
