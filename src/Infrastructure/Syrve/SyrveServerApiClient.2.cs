using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace InvoiceAI.Infrastructure.Syrve
{
    /// <summary>
    /// Transport boundary to the Server HTTP API, reached with the open
    /// session's own credentials. Logs in, runs the operation and always
    /// logs out. No state is kept between calls, so a transient failure
    /// affects only the call that hits it. Carries no import semantics.
    /// </summary>
    internal sealed class SyrveServerApiClient : IDisposable
    {
        // Mirrors the ingestion API's detail cap: an operator sees a short
        // reason, never a payload echo.
        private const int MaxDetailLength = 250;

        private readonly HttpClient _http;
        private readonly string _baseUrl;
        private readonly SyrveSessionCredentials _credentials;

        // Seam for tests: a handler intercepts the transport. Without one the
        // client stays on its platform default.
        public SyrveServerApiClient(SyrveSessionCredentials credentials, HttpMessageHandler handler = null)
        {
            _credentials = credentials;
            _baseUrl = ResolveBaseUrl(credentials.ServerUrl);
            _http = handler == null ? new HttpClient() : new HttpClient(handler);
            // Each call waits at most 30 seconds; a timeout surfaces as status 0 through
            // SendAsync.
            _http.Timeout = TimeSpan.FromSeconds(30);
        }

        // The configured SDK API address is a server root (scheme, host and
        // port only). Every Server endpoint--auth, logout and the entity API
        // alike--lives under the /resto application root, so the value is
        // normalised to that root explicitly.
        internal static string ResolveBaseUrl(string serverUrl)
        {
            var url = (serverUrl ?? "").Trim().TrimEnd('/');
            if (Uri.TryCreate(url, UriKind.Absolute, out var absolute)
                && (String.IsNullOrEmpty(absolute.AbsolutePath) || absolute.AbsolutePath == "/"))
            {
                url += "/resto";
            }
            return url;
        }

        public void Dispose() => _http.Dispose();

        /// <summary>
        /// POSTs a urlencoded form to <c>api/{operationPath}</c> within one
        /// login/logout round-trip.
        /// </summary>
        public async Task PostFormAsync(string operationPath, string formBody)
        {
            // Login happens before the try, so a failed login has no key to log out.
            var key = await LoginAsync().ConfigureAwait(false);
            try
            {
                // The session key is escaped because it travels in the query string.
                var url = _baseUrl + "/api/" + operationPath + "?key=" + Uri.EscapeDataString(key);
                using (var content = new StringContent(formBody ?? "", Encoding.UTF8, "application/x-www-form-urlencoded"))
                using (var response = await SendAsync(() => _http.PostAsync(url, content)).ConfigureAwait(false))
                {
                    await EnsureSuccessAsync(response).ConfigureAwait(false);
                }
            }
            finally
            {
                // Logout runs on success and failure alike and never throws.
                await LogoutAsync(key).ConfigureAwait(false);
            }
        }

        // Login is a GET: the credentials travel in the query string the way
        // the endpoint specifies, satisfied here by the password hash the
        // Syrve client already holds.
        private async Task<string> LoginAsync()
        {
            var url = _baseUrl + "/api/auth?login=" + Uri.EscapeDataString(_credentials.Login)
                      + "&pass=" + Uri.EscapeDataString(_credentials.PasswordSha1Hash ?? "");
            using (var response = await SendAsync(() => _http.GetAsync(url), duringLogin: true).ConfigureAwait(false))
            {
                await EnsureSuccessAsync(response, duringLogin: true).ConfigureAwait(false);
                // The key may come back wrapped in quotes and whitespace; both are stripped.
                var key = (await response.Content.ReadAsStringAsync().ConfigureAwait(false) ?? "").Trim().Trim('"');
                if (key.Length == 0)
                {
                    // An empty key is reported as a login failure, which IsUnavailable treats as
                    // unavailability.
                    throw new SyrveServerApiException("Syrve Server API returned an empty session key.",
                        (int)response.StatusCode, null, duringLogin: true);
                }
                return key;
            }
        }

        // Logout is a GET too. It always runs; its own failure is swallowed so
        // the operator's operation outcome is never changed by closing a
        // session--the open work may already be done.
        private async Task LogoutAsync(string key)
        {
            try
            {
                using (var response = await _http.GetAsync(_baseUrl + "/api/logout?key=" + Uri.EscapeDataString(key)).ConfigureAwait(false))
                {
                }
            }
            catch
            {
            }
        }

        private static async Task<HttpResponseMessage> SendAsync(Func<Task<HttpResponseMessage>> send, bool duringLogin = false)
        {
            try
            {
                return await send().ConfigureAwait(false);
            }
            catch (HttpRequestException error)
            {
                // Network and timeout failures map to status 0 with no detail; RefusalMessages
                // reads 0 as an unconfirmed session.
                throw new SyrveServerApiException("Syrve Server API is unreachable.", 0, null, duringLogin, error);
            }
            catch (TaskCanceledException error)
            {
                throw new SyrveServerApiException("Syrve Server API request timed out.", 0, null, duringLogin, error);
            }
        }

        private static async Task EnsureSuccessAsync(HttpResponseMessage response, bool duringLogin = false)
        {
            // Only a non-success response reads the body, and the detail is trimmed then cut to
            // 250 characters.
            if (response.IsSuccessStatusCode) return;
            var detail = (await response.Content.ReadAsStringAsync().ConfigureAwait(false) ?? "").Trim();
            if (detail.Length > MaxDetailLength) detail = detail.Substring(0, MaxDetailLength);
            throw new SyrveServerApiException(
                String.Format("Syrve Server API responded with HTTP {0}.", (int)response.StatusCode),
                (int)response.StatusCode, detail, duringLogin);
        }
    }

    internal sealed class SyrveServerApiException : Exception
    {
        public int StatusCode { get; }
        public string Detail { get; }
        public bool DuringLogin { get; }

        public SyrveServerApiException(string message, int statusCode, string detail, bool duringLogin, Exception inner = null) : base(message, inner)
        {
            StatusCode = statusCode;
            Detail = detail;
            DuringLogin = duringLogin;
        }

        // A failure during login, or 401 / 404, is reported as unavailability
        // rather than as a credential failure.
        public bool IsUnavailable => DuringLogin || StatusCode == 401 || StatusCode == 404;
    }
}
