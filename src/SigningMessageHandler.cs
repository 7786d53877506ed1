/*
 * SigningMessageHandler sits between an HttpClient and its inner handler. When a signing key is
 * set, it builds a base string from four parts: the upper-cased method, the URL without its query,
 * the sorted query pairs plus the Base64 body, and a fresh nonce. It sends the HMAC-SHA1 of that
 * string as headers, then passes the request on.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace APIClientLibrary
{
    /// <summary>
    /// Signs each request in the manner of OAuth 1.0's HMAC-SHA1 method (RFC 5849) with the
    /// signing key and the request's bearer token, adding X-Nonce and X-Signature. A request goes
    /// out unsigned when no signing key is set.
    /// </summary>
    public class SigningMessageHandler : DelegatingHandler
    {
        private readonly string signingKey;

        public SigningMessageHandler(HttpMessageHandler innerHandler, string signingKey)
            : base(innerHandler)
        {
            this.signingKey = signingKey;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (!string.IsNullOrEmpty(signingKey))
            {
                // 16 random bytes give a 32-character hex nonce, so identical calls still produce
                // different base strings.
                var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                var body = request.Content == null ? new byte[0] : await request.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
                // Query pairs are not escaped one by one here, only as a joined whole below.
                // Ordinal order puts "b=2" before "body=…" because '=' sorts below 'o'.
                var parameters = request.RequestUri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
                    .Append("body=" + Uri.EscapeDataString(Convert.ToBase64String(body)))
                    .OrderBy(pair => pair, StringComparer.Ordinal);
                var baseString = string.Join("&", request.Method.Method.ToUpperInvariant(),
                    Uri.EscapeDataString(request.RequestUri.GetLeftPart(UriPartial.Path)),
                    Uri.EscapeDataString(string.Join("&", parameters)), Uri.EscapeDataString(nonce));
                var authorization = request.Headers.Authorization;
                var accessToken = authorization != null && authorization.Scheme == "Bearer" ? authorization.Parameter : null;
                // Without a bearer header the key still ends in '&', for example "signing%20key&".
                var key = Uri.EscapeDataString(signingKey) + "&" + Uri.EscapeDataString(accessToken ?? string.Empty);
                var signature = HMACSHA1.HashData(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(baseString));
                request.Headers.Add("X-Nonce", nonce);
                request.Headers.Add("X-Signature", Convert.ToBase64String(signature));
            }
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
    }
}
