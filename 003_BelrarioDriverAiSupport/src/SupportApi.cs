/*
 * Talks to the support service over HTTP with JSON bodies, adding the bearer token to each request
 * when one is set. Send is the one path out: it posts a body, or issues a GET when there is none,
 * and unwraps a "data" object. Discover shares one lookup per license for 60 seconds under a lock,
 * and ResetSession clears that cache along with the token. Preview polls until a translation stops
 * being pending.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Belrario.Driver.AiSupport
{
    internal sealed class SupportApi : IDisposable
    {
        private readonly HttpClient client;
        /// <summary>
        /// Guards discovery, discoveryLicense and nextDiscovery, which Discover and ResetSession
        /// change together.
        /// </summary>
        private readonly object discoveryLock = new object();
        private Task<Dictionary<string, object>> discovery;
        private string discoveryLicense;
        private DateTime nextDiscovery;

        internal string Token { get; set; }

        internal void ResetSession()
        {
            lock (discoveryLock)
            {
                Token = null;
                discovery = null;
                discoveryLicense = null;
                nextDiscovery = default(DateTime);
            }
        }

        /// <summary>
        /// Redirects are turned off, so a 3xx response is not followed and Send throws on it as a
        /// non-success status.
        /// </summary>
        internal SupportApi() : this(new HttpClientHandler { AllowAutoRedirect = false })
        {
        }

        internal SupportApi(HttpMessageHandler handler)
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            client = new HttpClient(handler);
            // The base address comes from app settings when that key exists; relative routes such
            // as "discover" resolve against it.
            client.BaseAddress = new System.Uri(System.Configuration.ConfigurationManager.AppSettings["SupportApiBaseAddress"] ?? "https://service.example/api/ai-support/client/");
            client.Timeout = System.TimeSpan.FromSeconds(30);
            client.MaxResponseContentBufferSize = 1048576;
        }

        internal Task<Dictionary<string, object>> Discover(string license, CancellationToken cancel)
        {
            // A blank license returns an empty request list at once, with no network call.
            if (string.IsNullOrWhiteSpace(license))
            {
                var none = new Dictionary<string, object>(); none["requests"] = new object[0];
                return Task.FromResult(none);
            }
            string normalized = license.Trim().ToUpperInvariant();
            string digest;
            using (SHA256 sha = SHA256.Create()) { digest = System.Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(normalized))); }
            lock (discoveryLock)
            {
                // A cached task is reused while it runs, or until 60 seconds after it started,
                // even if it failed or was canceled.
                if (discovery != null && discoveryLicense == digest && (!discovery.IsCompleted || System.DateTime.UtcNow < nextDiscovery)) return discovery;
                discoveryLicense = digest;
                nextDiscovery = System.DateTime.UtcNow.AddSeconds(60);
                return discovery = Send("discover", new { license_key = normalized }, cancel);
            }
        }

        internal async Task<Dictionary<string, object>> Preview(
            object input, CancellationToken cancel, System.Func<System.TimeSpan, CancellationToken, Task> wait = null)
        {
            Dictionary<string, object> latest = null;
            using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            {
                // An overall 180-second cap covers all polls and is linked to the caller's token.
                deadline.CancelAfter(System.TimeSpan.FromSeconds(180));
                try
                {
                    // At most 61 requests, polls 0 through 60, with a wait only between them.
                    for (int poll = 0; poll <= 60; poll++)
                    {
                        deadline.Token.ThrowIfCancellationRequested();
                        latest = await Send("preview", input, deadline.Token).ConfigureAwait(false);
                        deadline.Token.ThrowIfCancellationRequested();
                        Dictionary<string, object> translation = Json.Object(latest, "translation");
                        if (Json.Text(translation, "status", "") != "pending") return latest;
                        if (poll == 60) break;
                        int delaySeconds; if (!int.TryParse(Json.Text(translation, "retry_after_seconds", ""), out delaySeconds)) delaySeconds = 3;
                        // The server's retry hint is clamped to 3–10 seconds: 1 becomes 3 and 25
                        // becomes 10, and a missing or non-integer hint gives 3.
                        System.TimeSpan delay = System.TimeSpan.FromSeconds(System.Math.Max(3, System.Math.Min(10, delaySeconds)));
                        await (wait == null ? Task.Delay(delay, deadline.Token) : wait(delay, deadline.Token)).ConfigureAwait(false);
                    }
                }
                catch (System.OperationCanceledException)
                    when (deadline.IsCancellationRequested && !cancel.IsCancellationRequested && latest != null) { }
            }
            // Reached after the 61st pending reply, or when the deadline expired after at least
            // one response. A caller cancellation still throws here, and otherwise the translation
            // is replaced with an "unavailable" status that keeps its language.
            cancel.ThrowIfCancellationRequested();
            latest["translation"] = new Dictionary<string, object> {
                ["status"] = "unavailable", ["language"] = Json.Text(Json.Object(latest, "translation"), "language", "") };
            return latest;
        }

        internal async Task<Dictionary<string, object>> Send(string route, object body, CancellationToken cancel)
        {
            using (var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, route))
            {
                if (Token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                if (body != null) request.Content = new StringContent(Json.Encode(body), Encoding.UTF8, "application/json");
                using (var response = await client.SendAsync(request, cancel).ConfigureAwait(false))
                {
                    // Any non-2xx status surfaces as SupportApiException carrying the numeric
                    // code.
                    if (!response.IsSuccessStatusCode) throw new SupportApiException((int)response.StatusCode);
                    var data = Json.Decode(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                    // Returns the inner "data" object when the envelope has one, and otherwise the
                    // whole decoded object.
                    object payload; if (data.TryGetValue("data", out payload) && payload is Dictionary<string, object>) return (Dictionary<string, object>)payload;
                    return data;
                }
            }
        }

        public void Dispose() { client.Dispose(); }
    }
}
