/*
 * Drives FormulaServer against an in-memory HTTP handler that records each request as one line of
 * method, address and body. The test can then check where the signed-in user's credentials travel
 * when the catalog is loaded and a formula is deleted.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CyleNia.TIProGUI.FormulaEditorV2;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;
using Xunit;

namespace CyleNia.Tests.FormulaEditor
{
    public class FormulaServerTests
    {
        /// <summary>
        /// Fixed login for the server to read credentials from. The status event ignores
        /// subscribers and HardReset does nothing, so the account cannot change during the test.
        /// </summary>
        private sealed class SignedIn : ILoginManager
        {
            public string Username { get; set; } = "alice";
            public string Password { get; set; } = "alice-pw";
            public bool IsDemo { get { return false; } }
            public AccountStatus AccountStatus { get { return AccountStatus.Good; } }
            public event AccountStatusUpdate AccountStatusUpdate { add { } remove { } }
            public void HardReset() { }
        }

        /// <summary>Stands for the formula server: keeps each request's method, address and body, answers an empty list.</summary>
        private sealed class Recorder : HttpMessageHandler
        {
            public readonly List<string> Requests = new List<string>();

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // A request with no content records an empty body, so its line ends with a space
                // after the address.
                string body = request.Content == null ? "" : await request.Content.ReadAsStringAsync();
                Requests.Add(request.Method + " " + request.RequestUri + " " + body);
                // Every request gets 200 with an empty API element; the Ok checks below depend on
                // that reply being accepted.
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("<API />") };
            }
        }

        // Loading the catalog and deleting a formula send the password in a POST form body, as
        // Save does, never in the address that servers and proxies log.
        [Fact]
        public async Task ListAndRemoveKeepThePasswordOutOfTheAddress()
        {
            Recorder server = new Recorder();
            // The recorder is passed as the message handler, so every request lands in its list
            // instead of the network.
            FormulaServer formulas = new FormulaServer(new SignedIn(), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5), server);
            Assert.True((await formulas.LoadAll()).Ok);
            Assert.True((await formulas.Delete("F1")).Ok);
            // Exactly two requests are expected, and the indexes below follow call order: LoadAll
            // first, then Delete.
            Assert.Equal(2, server.Requests.Count);
            // The address must end at List.php, so a query string (with the password or without)
            // fails the match; the body must hold exactly these three fields in this order.
            Assert.Matches(@"^POST \S+/List\.php internal_code=\S+&username=alice&password=alice-pw$", server.Requests[0]);
            Assert.Matches(@"^POST \S+/Remove\.php username=alice&password=alice-pw&internal_code=F1$", server.Requests[1]);
        }
    }
}
