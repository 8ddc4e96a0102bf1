using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace InvoiceAI.Infrastructure.Syrve
{
    /// <summary>
    /// Sends an integration user's request to Syrve's own Server API, using the server address and login
    /// taken from the current session.
    /// </summary>
    internal sealed class SyrveServerApiClient : IDisposable
    {
        private readonly HttpClient _http;
        private readonly string _baseUrl;
        private readonly SyrveSessionCredentials _credentials;

        public SyrveServerApiClient(SyrveSessionCredentials credentials, HttpMessageHandler handler = null)
        {
            _credentials = credentials;
            // Resolved once, and every request below is built on this base.
            _baseUrl = ResolveBaseUrl(credentials.ServerUrl);
            _http = handler == null ? new HttpClient() : new HttpClient(handler);
            // A timeout surfaces as TaskCanceledException, which SendAsync reports as status 0.
            _http.Timeout = TimeSpan.FromSeconds(30);
        }

        /// <summary>
        /// A bare server address gets the <c>/resto</c> segment appended, because the endpoints are served
        /// under it; an address that already has a path is used as it is.
        /// </summary>
        internal static string ResolveBaseUrl(string serverUrl)
        {
            var url = (serverUrl ?? "").Trim().TrimEnd('/');
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri)
                && (string.IsNullOrEmpty(uri.AbsolutePath) || uri.AbsolutePath == "/"))
            {
                url += "/resto";
            }
            return url;
        }

        public void Dispose() => _http.Dispose();

        /// <summary>
        /// Logs in, submits the form data to one operation and logs out, in that order. The session is closed
        /// even when the operation has been refused.
        /// </summary>
        public async Task PostFormAsync(string operationPath, string formBody)
        {
            // Login sits outside the try. If it fails there is no key, so no logout is attempted.
            var key = await LoginAsync().ConfigureAwait(false);
            try
            {
                var url = _baseUrl + "/api/" + operationPath + "?key=" + Uri.EscapeDataString(key);
                using (var content = new StringContent(formBody ?? "", Encoding.UTF8, "application/x-www-form-urlencoded"))
                using (var response = await SendAsync(() => _http.PostAsync(url, content), false).ConfigureAwait(false))
                {
                    await EnsureSuccessAsync(response, false).ConfigureAwait(false);
                }
            }
            finally
            {
                // Runs after both success and refusal, so no server session is left open.
                await LogoutAsync(key).ConfigureAwait(false);
            }
        }

        private async Task<string> LoginAsync()
        {
            // The password travels as the session holds it: already a SHA1 hash, so it is not hashed again here.
            var url = _baseUrl + "/api/auth?login=" + Uri.EscapeDataString(_credentials.Login)
                      + "&pass=" + Uri.EscapeDataString(_credentials.PasswordSha1Hash ?? "");
            using (var response = await SendAsync(() => _http.GetAsync(url), true).ConfigureAwait(false))
            {
                await EnsureSuccessAsync(response, true).ConfigureAwait(false);
                // The key may arrive quoted, so surrounding whitespace and quotes are stripped
                // before use.
                var key = ((await response.Content.ReadAsStringAsync().ConfigureAwait(false)) ?? "").Trim().Trim('\"');
                if (key.Length == 0)
                {
                    throw new SyrveServerApiException("Syrve Server API returned an empty session key.",
                        (int)response.StatusCode, null, true);
                }
                return key;
            }
        }

        private async Task LogoutAsync(string key)
        {
            try
            {
                // The response is disposed unread. Errors are swallowed so that a failed logout
                // inside the finally block cannot replace the exception already leaving the
                // operation.
                using (await _http.GetAsync(_baseUrl + "/api/logout?key=" + Uri.EscapeDataString(key)).ConfigureAwait(false))
                {
                }
            }
            catch
            {
                // Failing to close the session is not the outcome the caller asked about.
            }
        }

        private static async Task<HttpResponseMessage> SendAsync(Func<Task<HttpResponseMessage>> send, bool duringLogin)
        {
            try
            {
                // Only transport failures are converted here, with status 0. An HTTP error
                // response is returned and left to EnsureSuccessAsync.
                return await send().ConfigureAwait(false);
            }
            catch (HttpRequestException error)
            {
                throw new SyrveServerApiException("Syrve Server API is unreachable.", 0, null, duringLogin, error);
            }
            catch (TaskCanceledException error)
            {
                throw new SyrveServerApiException("Syrve Server API request timed out.", 0, null, duringLogin, error);
            }
        }

        private static async Task EnsureSuccessAsync(HttpResponseMessage response, bool duringLogin)
        {
            if (response.IsSuccessStatusCode)
            {
                return;
            }
            var body = ((await response.Content.ReadAsStringAsync().ConfigureAwait(false)) ?? "").Trim();
            // The body is cut to 250 characters to keep Detail short. SyrveRefusalMessages matches
            // its words only within that part.
            if (body.Length > MaxDetailLength)
            {
                body = body.Substring(0, MaxDetailLength);
            }
            throw new SyrveServerApiException(
                $"Syrve Server API responded with HTTP {(int)response.StatusCode}.",
                (int)response.StatusCode, body, duringLogin);
        }

        private const int MaxDetailLength = 250;
    }
}
