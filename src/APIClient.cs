/*
 * Sends JSON HTTP requests with credential headers and returns each response body as a string.
 * Each verb's async method builds a new HttpClient over a SigningMessageHandler given SigningKey.
 * It applies the shared headers from the properties, sends the request, checks the status, then
 * reads the body. A synchronous twin blocks on each async method. Non-success responses become
 * APIClientException with the status code and a server or default message.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace APIClientLibrary
{
    public class APIClient
    {
        public string BaseUrl { get; set; }
        public string SubscriptionKey { get; set; }
        public string AccessToken { get; set; }
        public string SiteID { get; set; }
        public string CompanyID { get; set; }
        public string ApplicationToken { get; set; }
        /// <summary>
        /// Read each time a client is built, so a change applies from the next request on.
        /// </summary>
        public string SigningKey { get; set; }

        /// <summary>
        /// Every await in the async methods uses ConfigureAwait(false), so blocking here does not
        /// need the caller's synchronization context to resume them.
        /// </summary>
        public string Get(string url)
        {
            return GetAsync(url).GetAwaiter().GetResult();
        }

        public async Task<string> GetAsync(string url)
        {
            // The client and its handler chain are disposed when this block ends, after the body
            // has been read.
            using (var client = new HttpClient(new SigningMessageHandler(new HttpClientHandler(), SigningKey)))
            {
                SetupHttpClient(client);
                var response = await client.GetAsync(url).ConfigureAwait(false);
                // Runs before the body is read, so a failure throws instead of returning error
                // text.
                await CheckValidResponse(response).ConfigureAwait(false);
                var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return responseBody;
            }
        }

        public string Put(string url, string body)
        {
            return PutAsync(url, body).GetAwaiter().GetResult();
        }

        public async Task<string> PutAsync(string url, string body)
        {
            using (var client = new HttpClient(new SigningMessageHandler(new HttpClientHandler(), SigningKey)))
            {
                SetupHttpClient(client);
                // The body is sent as given, UTF-8 encoded and labelled application/json, so
                // callers serialize it first.
                var content = new StringContent(body, Encoding.UTF8, "application/json");
                var response = await client.PutAsync(url, content).ConfigureAwait(false);
                await CheckValidResponse(response).ConfigureAwait(false);
                var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return responseBody;
            }
        }

        public string Post(string url, string body)
        {
            return PostAsync(url, body).GetAwaiter().GetResult();
        }

        public async Task<string> PostAsync(string url, string body)
        {
            using (var client = new HttpClient(new SigningMessageHandler(new HttpClientHandler(), SigningKey)))
            {
                SetupHttpClient(client);
                var content = new StringContent(body, Encoding.UTF8, "application/json");
                var response = await client.PostAsync(url, content).ConfigureAwait(false);
                await CheckValidResponse(response).ConfigureAwait(false);
                var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return responseBody;
            }
        }

        public string Delete(string url)
        {
            return DeleteAsync(url).GetAwaiter().GetResult();
        }

        public async Task<string> DeleteAsync(string url)
        {
            using (var client = new HttpClient(new SigningMessageHandler(new HttpClientHandler(), SigningKey)))
            {
                SetupHttpClient(client);
                var response = await client.DeleteAsync(url).ConfigureAwait(false);
                await CheckValidResponse(response).ConfigureAwait(false);
                var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return responseBody;
            }
        }

        /// <summary>
        /// SiteID is sent as both X-Site and tenant_id, and CompanyID as both X-Company and
        /// company_id.
        /// </summary>
        private void SetupHttpClient(HttpClient client)
        {
            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + AccessToken);
            // A relative url resolves against this base: a base ending in api/ with orders/5 gives
            // .../api/orders/5.
            client.BaseAddress = new Uri(BaseUrl);
            client.DefaultRequestHeaders.Add("ocp-apim-subscription-key", SubscriptionKey);
            client.DefaultRequestHeaders.Add("X-Site", SiteID);
            client.DefaultRequestHeaders.Add("X-Company", CompanyID);
            client.DefaultRequestHeaders.Add("tenant_id", SiteID);
            client.DefaultRequestHeaders.Add("company_id", CompanyID);

            // The application token header is left off when the property is null or empty.
            if (!string.IsNullOrEmpty(ApplicationToken))
            {
                client.DefaultRequestHeaders.Add("authorisation-sls-applicationClient-token", ApplicationToken);
            }
        }

        /// <summary>
        /// A null response or a success status returns without doing anything.
        /// </summary>
        private async Task CheckValidResponse(HttpResponseMessage response)
        {
            if (response != null && !response.IsSuccessStatusCode)
            {
                string messageString = string.Empty;

                if (response.Content != null)
                {
                    messageString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    response.Content.Dispose();
                }

                if (!string.IsNullOrEmpty(messageString))
                {
                    try
                    {
                        //try read the special {"message": "Value"} from content
                        var error = JsonConvert.DeserializeObject<CustomError>(messageString);
                        // A body of {"message":"Bad id"} gives Bad id. A body without that
                        // property gives null, which falls through to the default below.
                        messageString = error.Message;
                    }
                    catch (Exception)
                    {
                        // Reached for non-JSON bodies such as an HTML page, and when the body
                        // deserializes to null.
                        messageString = string.Empty;
                    }
                }

                if (string.IsNullOrEmpty(messageString))
                {
                    messageString = "An unknown error has occurred";
                }

                // The message is never empty here.
                throw new APIClientException(response.StatusCode, messageString);
            }
        }
    }
}
