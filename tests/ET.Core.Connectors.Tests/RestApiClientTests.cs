/*
 * xUnit tests that run RestApiClient against a single RestServer shared through a class fixture.
 * Each test writes under its own path segment, because stored bodies last as long as the fixture
 * and tests run in no fixed order. The server answers with the stored body, so a write followed by
 * a read checks serialization in both directions. Error cases rely on the server's 404 for empty
 * paths and on a TCP listener that never replies.
 */
using ET.Core.Connectors.Extensions;
using ET.Core.Connectors.Stubs;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ET.Core.Connectors.Tests
{
    public class Item
    {
        public int Id { get; set; }

        public string Name { get; set; }
    }

    /// <summary>
    /// The stand-in REST service, one for all the tests, on a loopback port of their own.
    /// </summary>
    public class ServerFixture : RestServer
    {
        /// <summary>
        /// Uses a port other than the example's default 5080, so both can listen at the same time.
        /// </summary>
        public const string Prefix = "http://127.0.0.1:5081/";

        public ServerFixture() : base(Prefix)
        {
        }
    }

    /// <summary>
    /// xUnit creates one ServerFixture for every test in this class and disposes it after the last
    /// one.
    /// </summary>
    public class RestApiClientTests : IClassFixture<ServerFixture>
    {
        private const string Prefix = ServerFixture.Prefix;

        /// <summary>
        /// Compares the fields one by one because Item does not override Equals, so Assert.Equal on
        /// the two objects would compare references.
        /// </summary>
        private static void AssertItem(Item expected, Item actual)
        {
            Assert.Equal(expected.Id, actual.Id);
            Assert.Equal(expected.Name, actual.Name);
        }

        [Fact]
        public async Task PostsAreReadBack()
        {
            var client = new RestApiClient.RestApiClient();
            var first = new Item { Id = 1, Name = "first" };
            var second = new Item { Id = 2, Name = "second" };

            await client.PostAsync(first, Prefix + "create/1");
            // The server answers a POST with the body it stored, so the returned item is the sent
            // one after a full round trip.
            AssertItem(second, await client.PostAsync<Item, Item>(second, Prefix + "create/2"));

            AssertItem(first, await client.GetAsync<Item>(Prefix + "create/1"));
            AssertItem(second, await client.GetAsync<Item>(Prefix + "create/2"));
            // The untyped GetAsync only has to finish without throwing for a path that holds a
            // body.
            await client.GetAsync(Prefix + "create/1");
        }

        [Fact]
        public async Task PutsAreSeenByLaterGets()
        {
            var client = new RestApiClient.RestApiClient();
            var first = new Item { Id = 1, Name = "first, updated" };
            var second = new Item { Id = 2, Name = "second, updated" };

            await client.PutAsync(first, Prefix + "update/1");
            AssertItem(second, await client.PutAsync<Item, Item>(second, Prefix + "update/2"));

            AssertItem(first, await client.GetAsync<Item>(Prefix + "update/1"));
            AssertItem(second, await client.GetAsync<Item>(Prefix + "update/2"));
        }

        [Fact]
        public async Task DeletesRemove()
        {
            var client = new RestApiClient.RestApiClient();
            var item = new Item { Id = 1, Name = "deleted" };
            await client.PostAsync(item, Prefix + "delete/1");
            await client.PostAsync(item, Prefix + "delete/2");

            AssertItem(item, await client.DeleteAsync<Item>(Prefix + "delete/1"));
            await client.DeleteAsync(Prefix + "delete/2");
            // Once the path is deleted the server answers 404, which the test expects to surface
            // as HttpRequestException.
            await Assert.ThrowsAsync<HttpRequestException>(() => client.GetAsync(Prefix + "delete/2"));
        }

        [Fact]
        public async Task ErrorStatusesThrow()
        {
            var client = new RestApiClient.RestApiClient();

            await Assert.ThrowsAsync<HttpRequestException>(() => client.GetAsync(Prefix + "missing"));
            await Assert.ThrowsAsync<HttpRequestException>(() => client.GetAsync<Item>(Prefix + "missing"));
            // DELETE of an empty path also gets 404 from the server.
            await Assert.ThrowsAsync<HttpRequestException>(() => client.DeleteAsync(Prefix + "missing"));
        }

        [Fact]
        public async Task SuppliedHttpClientTakesRelativePathsAndTheSecurityProtocolIsSet()
        {
            // Sets Tls12 first so the assertion below can show that constructing the client
            // changes it to SystemDefault.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var client = new RestApiClient.RestApiClient(new HttpClient { BaseAddress = new Uri(Prefix) });
            var item = new Item { Id = 1, Name = "own client" };

            Assert.Equal(SecurityProtocolType.SystemDefault, ServicePointManager.SecurityProtocol);
            AssertItem(item, await client.PostAsync<Item, Item>(item, "own/1"));
            AssertItem(item, await client.GetAsync<Item>("own/1"));
        }

        [Fact]
        public async Task ACustomHeaderReplacesTheOneOfTheSameName()
        {
            var httpClient = new HttpClient();
            var client = new RestApiClient.RestApiClient(httpClient);
            await client.PostAsync(new Item(), Prefix + "headers/1", customHeaders: new Dictionary<string, string> { { "X-Test", "1" } });
            await client.GetAsync(Prefix + "headers/1", customHeaders: new Dictionary<string, string> { { "X-Test", "2" } });

            // Both calls set X-Test on the supplied client's DefaultRequestHeaders. The test
            // expects the later value to replace the earlier one rather than be added beside it.
            Assert.Equal(new[] { "2" }, httpClient.DefaultRequestHeaders.GetValues("X-Test"));

            // Calls at once, each with a value of its own, still leave one value for the name; the
            // cancelled token ends each call right after its headers are set.
            var cancelled = new CancellationToken(true);
            // The large count makes header updates from different threads likely to overlap.
            var calls = new Task[20000];
            Parallel.For(0, calls.Length, i => calls[i] = client.GetAsync(Prefix + "headers/1", cancellationToken: cancelled, customHeaders: new Dictionary<string, string> { { "X-Test", i.ToString() } }));
            // Task.WhenAll rethrows the first failure, and every call was given an
            // already-cancelled token.
            await Assert.ThrowsAsync<TaskCanceledException>(() => Task.WhenAll(calls));
            Assert.Single(httpClient.DefaultRequestHeaders.GetValues("X-Test"));
        }

        [Fact]
        public async Task XmlModeSendsAndReadsXmlSerializerXml()
        {
            var xmlClient = new RestApiClient.RestApiClient(true);
            var plainClient = new HttpClient();
            var item = new Item { Id = 1, Name = "as XML" };

            AssertItem(item, await xmlClient.PostAsync<Item, Item>(item, Prefix + "xml/1"));
            // A plain HttpClient reads back the exact stored text, with no deserialization.
            var stored = await plainClient.GetStringAsync(Prefix + "xml/1");
            // XmlSerializer writes namespace attributes on the root element, hence the space after
            // "<Item". The absent datacontract namespace rules out DataContractSerializer output.
            Assert.Contains("<Item ", stored);
            Assert.DoesNotContain("schemas.datacontract.org", stored);
            AssertItem(item, await xmlClient.GetAsync<Item>(Prefix + "xml/1"));

            // Any HttpClient can post XmlSerializer XML through the extension.
            (await plainClient.PostAsXmlWithSerializerAsync(Prefix + "xml/2", item, CancellationToken.None)).EnsureSuccessStatusCode();
            AssertItem(item, await xmlClient.GetAsync<Item>(Prefix + "xml/2"));
        }

        [Fact]
        public async Task XmlReplyIsReadPastALineBreakAndAnotherEncodingsDeclaration()
        {
            // The leading CRLF and the utf-16 declaration do not match the body StringContent
            // sends, which is UTF-8 by default. The XML client must still read it.
            var body = "\r\n<?xml version=\"1.0\" encoding=\"utf-16\"?><Item><Id>7</Id><Name>split</Name></Item>";
            (await new HttpClient().PostAsync(Prefix + "xml/split", new StringContent(body))).EnsureSuccessStatusCode();

            AssertItem(new Item { Id = 7, Name = "split" }, await new RestApiClient.RestApiClient(true).GetAsync<Item>(Prefix + "xml/split"));
        }

        [Fact]
        public async Task TheSameTimeoutMayBePassedOnEveryCall()
        {
            var client = new RestApiClient.RestApiClient();
            var item = new Item { Id = 1, Name = "timed" };

            // Passing the same 10-second timeout on a second call of the same client is expected
            // not to throw.
            await client.PutAsync(item, Prefix + "timeout/1", TimeSpan.FromSeconds(10));
            AssertItem(item, await client.GetAsync<Item>(Prefix + "timeout/1", TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public async Task ATooSlowReplyOrACancelledTokenEndsTheCall()
        {
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            // Port 0 lets the system pick a free port, which is then read back from LocalEndpoint.
            var url = $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/slow";
            try
            {
                // The listener is never read from, so the call connects but gets no reply. After
                // 200 ms it ends with TaskCanceledException.
                await Assert.ThrowsAsync<TaskCanceledException>(() => new RestApiClient.RestApiClient().GetAsync(url, TimeSpan.FromMilliseconds(200)));
                await Assert.ThrowsAsync<TaskCanceledException>(() => new RestApiClient.RestApiClient().GetAsync(url, cancellationToken: new CancellationToken(true)));
            }
            finally
            {
                // Stops the listener and frees its port even when an assertion fails.
                silent.Stop();
            }
        }
    }
}
