/*
 * Runs LoggingClient against a local HttpListener that answers 401 unless the Authorization header
 * is "Bearer fresh". The first post carries the cached token and is refused. The client then asks
 * Tokens again with forceRefresh set, and the retry is accepted. A background thread records each
 * request's path, header and body for the assertions. The stats show one entry sent, the blank
 * message dropped as invalid, and nothing left pending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CyleNia.RemoteLogging;
using Xunit;

namespace CyleNia.Tests.Support
{
    public class LoggingClientTests
    {
        /// <summary>
        /// Records each forceRefresh flag under a lock because the client may call from its own
        /// thread. It returns distinct strings so the server can tell a refreshed token from a
        /// cached one.
        /// </summary>
        private sealed class Tokens : ILogTokenSource
        {
            public readonly List<bool> Asked = new List<bool>();
            public string GetToken(bool forceRefresh)
            {
                lock (Asked)
                    Asked.Add(forceRefresh);
                return forceRefresh ? "fresh" : "stale";
            }
        }

        /// <summary>
        /// Binding port 0 lets the OS choose an unused port, which is read back and released so
        /// HttpListener can take it.
        /// </summary>
        private static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        [Fact]
        public void RefusedTokenIsRefreshedAndTheBatchIsPostedOnce()
        {
            string prefix = "http://127.0.0.1:" + FreePort() + "/api/";
            HttpListener service = new HttpListener();
            service.Prefixes.Add(prefix);
            service.Start();
            List<string> bodies = new List<string>();
            List<string> authorizations = new List<string>();
            Thread answering = new Thread(() =>
            {
                try
                {
                    // Serves requests until service.Stop makes GetContext throw, which the catch
                    // below absorbs and so ends the thread.
                    while (true)
                    {
                        HttpListenerContext context = service.GetContext();
                        string authorization = context.Request.Headers["Authorization"];
                        authorizations.Add(context.Request.Url.AbsolutePath + " " + authorization);
                        using (StreamReader reader = new StreamReader(context.Request.InputStream))
                            bodies.Add(reader.ReadToEnd());
                        // Only the refreshed token is accepted, so the first attempt always gets
                        // 401.
                        context.Response.StatusCode = authorization == "Bearer fresh" ? 200 : 401;
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                    // The listener was stopped.
                }
            }) { IsBackground = true };
            answering.Start();

            Tokens tokens = new Tokens();
            // A 50 ms SendInterval keeps the send cycle short, well inside Flush's 10-second
            // limit.
            LoggingClient client = new LoggingClient(new LoggingClientOptions
            {
                ApiBaseUrl = prefix,
                ApplicationName = "tests",
                TokenSource = tokens,
                SendInterval = TimeSpan.FromMilliseconds(50),
            });
            try
            {
                client.Enqueue("Tests", RemoteLogLevel.Warning, "Order refused", null, new { Broker = "QuadaRo" }, "Manager.Send", null);
                // A message of only whitespace is not posted; it is counted in DroppedInvalid
                // instead.
                client.Enqueue("Tests", RemoteLogLevel.Warning, " ", null, null, null, null);

                Assert.True(client.Flush(TimeSpan.FromSeconds(10)));
                LoggingClientStats stats = client.GetStats();
                Assert.Equal(1, stats.Sent);
                Assert.Equal(1, stats.DroppedInvalid);
                Assert.Equal(0, stats.Pending);
                // There are exactly two token requests: the cached one first, then the forced
                // refresh after the 401.
                Assert.Equal(new[] { false, true }, tokens.Asked);
                Assert.Equal(new[] { "/api/logs Bearer stale", "/api/logs Bearer fresh" }, authorizations);
                // bodies[1] is the accepted retry and bodies[0] the refused first attempt. This
                // also shows the batch went out twice but counts as sent once.
                Assert.Contains("\"message\":\"Order refused\"", bodies[1]);
                Assert.Contains("\"Broker\":\"QuadaRo\"", bodies[1]);
            }
            finally
            {
                // Stops the client without waiting, then stops the listener, which ends the
                // answering thread.
                client.Stop(TimeSpan.Zero);
                service.Stop();
            }
        }
    }
}
