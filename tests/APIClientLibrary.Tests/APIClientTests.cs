/*
 * Each test runs APIClient against a local RecordingServer and inspects the last request the
 * server saw. The tests check four things: the verb, path and body of each call; the identity
 * headers; the optional signature, recomputed from a hand-built base string; and how failed status
 * codes map to APIClientException for both async and sync calls.
 */
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace APIClientLibrary.Tests
{
    public class APIClientTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own server on its own
        /// port, and Dispose closes it.
        /// </summary>
        private readonly RecordingServer server = new RecordingServer();

        private APIClient NewClient()
        {
            return new APIClient
            {
                BaseUrl = "http://127.0.0.1:" + server.Port + "/v3/",
                SubscriptionKey = "sub-key",
                AccessToken = "token",
                SiteID = "site",
                CompanyID = "company",
            };
        }

        public void Dispose()
        {
            server.Dispose();
        }

        [Fact]
        public async Task EachVerbReachesBaseUrlAndReturnsTheBody()
        {
            var client = NewClient();
            var calls = new (string Method, Func<Task<string>> Call, string Body)[]
            {
                ("GET", () => client.GetAsync("items/1"), ""),
                ("POST", () => client.PostAsync("items/1", "{\"a\":1}"), "{\"a\":1}"),
                ("PUT", () => client.PutAsync("items/1", "{\"a\":2}"), "{\"a\":2}"),
                ("DELETE", () => client.DeleteAsync("items/1"), ""),
            };
            foreach (var (method, call, body) in calls)
            {
                // The response body is set before each call because the server answers every
                // request with whatever is current.
                server.ResponseBody = "answer to " + method;
                Assert.Equal("answer to " + method, await call());
                Assert.Equal(method + " /v3/items/1 " + body, server.Request.HttpMethod + " " + server.Request.RawUrl + " " + server.Body);
                // Bodyless GET and DELETE send no content type, while POST and PUT send JSON
                // marked as UTF-8.
                Assert.Equal(body == "" ? null : "application/json; charset=utf-8", server.Request.ContentType);
            }
        }

        [Fact]
        public async Task SendsTheIdentityHeaders()
        {
            var client = NewClient();
            await client.GetAsync("items");
            // The application token header is absent until ApplicationToken is set.
            Assert.Null(server.Request.Headers["authorisation-sls-applicationClient-token"]);

            client.ApplicationToken = "app-token";
            await client.GetAsync("items");
            var names = new[] { "Authorization", "ocp-apim-subscription-key", "X-Site", "tenant_id", "X-Company", "company_id", "authorisation-sls-applicationClient-token" };
            // The site ID is expected under both X-Site and tenant_id, and the company ID under
            // both X-Company and company_id.
            Assert.Equal("Bearer token,sub-key,site,site,company,company,app-token", string.Join(",", names.Select(name => server.Request.Headers[name])));
        }

        [Fact]
        public async Task SignsWithSigningKeyOnlyWhenSet()
        {
            var client = NewClient();
            // The query is deliberately out of order so that the expected base string shows the
            // sorted form "a=1&b=2".
            await client.PostAsync("items?b=2&a=1", "{}");
            Assert.Null(server.Request.Headers["X-Nonce"]);
            Assert.Null(server.Request.Headers["X-Signature"]);

            client.SigningKey = "signing key";
            await client.PostAsync("items?b=2&a=1", "{}");
            var nonce = server.Request.Headers["X-Nonce"];
            Assert.Matches("^[0-9A-Fa-f]{32}$", nonce);
            // The body "{}" is "e30=" in Base64.
            var baseString = "POST&http%3A%2F%2F127.0.0.1%3A" + server.Port + "%2Fv3%2Fitems&a%3D1%26b%3D2%26body%3De30%253D&" + nonce;
            // The key is the URL-escaped signing key and access token joined by '&'. The body's
            // Base64 "e30=" is escaped twice in the base string, giving "e30%253D".
            var signature = HMACSHA1.HashData(Encoding.UTF8.GetBytes("signing%20key&token"), Encoding.UTF8.GetBytes(baseString));
            Assert.Equal(Convert.ToBase64String(signature), server.Request.Headers["X-Signature"]);
        }

        /// <summary>
        /// The message comes from a JSON "Message" field when the body has one. A body that is not
        /// JSON, or that lacks the field, yields the fixed fallback text.
        /// </summary>
        [Theory]
        [InlineData(HttpStatusCode.NotFound, "{\"Message\":\"No such item\"}", "No such item")]
        [InlineData(HttpStatusCode.InternalServerError, "not json", "An unknown error has occurred")]
        [InlineData(HttpStatusCode.BadRequest, "{\"code\":7}", "An unknown error has occurred")]
        public async Task FailedStatusRaisesAPIClientException(HttpStatusCode status, string body, string message)
        {
            server.Status = (int)status;
            server.ResponseBody = body;
            var error = await Assert.ThrowsAsync<APIClientException>(() => NewClient().GetAsync("items/9"));
            Assert.Equal((status, message), (error.StatusCode, error.Message));
        }

        [Fact]
        public void SyncCallRaisesAPIClientException()
        {
            server.Status = 404;
            server.ResponseBody = "{\"Message\":\"No such item\"}";
            // Assert.Throws needs the exact type, so the synchronous call must surface
            // APIClientException itself rather than a wrapping exception.
            var error = Assert.Throws<APIClientException>(() => NewClient().Get("items/9"));
            Assert.Equal((HttpStatusCode.NotFound, "No such item"), (error.StatusCode, error.Message));
        }
    }
}
