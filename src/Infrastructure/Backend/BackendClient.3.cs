/*
 * Talks JSON over HTTP to the invoice backend for health checks, OCR job submission and lookup,
 * plugin activation and licensing, OCR budget, plugin updates and supplier creation. Every method
 * builds its URL from the trimmed base URL and shares one HttpClient that carries the organization
 * bearer key and plugin identity headers. A second client without default headers serves downloads
 * from other hosts. Responses are read as text and mapped field by field through static parsers,
 * and error statuses become BackendException with the body's error text or a localized status-code
 * fallback. The two check methods instead swallow every failure and return false.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using InvoiceAI.Infrastructure.Licensing;
using InvoiceAI.Localization;
using Newtonsoft.Json.Linq;

namespace InvoiceAI.Infrastructure.Backend
{
    public sealed class BackendClient
    {
        private readonly HttpClient _http;
        private readonly string _baseUrl;
        /// <summary>
        /// Has no default headers, so requests to other hosts carry only the headers that
        /// SendDownloadAsync copies onto each request.
        /// </summary>
        private readonly HttpClient _foreignHttp;

        public BackendClient(string baseUrl, string organizationApiKey, HttpMessageHandler handler = null)
            : this(baseUrl, organizationApiKey, handler, null)
        {
        }

        internal BackendClient(string baseUrl, string organizationApiKey, HttpMessageHandler handler,
            IPluginIdentityProvider identity)
        {
            // Trailing slashes are trimmed so the fixed paths below, which start with '/', join
            // without a double slash; a null base becomes empty and yields relative URLs.
            _baseUrl = (baseUrl ?? "").TrimEnd('/');
            _http = handler == null ? new HttpClient() : new HttpClient(handler);
            // Default HttpClient timeout is 100 seconds; bounded request/response calls
            // should fail sooner instead of stalling the caller.
            _http.Timeout = TimeSpan.FromSeconds(30);
            // Passing false keeps this second client from disposing a caller-supplied handler,
            // while _http takes the handler with default disposal.
            _foreignHttp = handler == null ? new HttpClient() : new HttpClient(handler, false);
            _foreignHttp.Timeout = TimeSpan.FromSeconds(30);
            if (!string.IsNullOrEmpty(organizationApiKey))
                _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", organizationApiKey);

            // Without an explicit provider, identity headers come from the shared SDK provider
            // only when no handler is injected; an injected handler with no provider sends none.
            // The headers are set once here, so later refreshes by the provider do not reach an
            // existing client.
            var provider = identity ?? (handler == null ? SdkPluginIdentityProvider.Shared : null);
            if (provider != null)
                PluginIdentityHeaders.Apply(_http.DefaultRequestHeaders, provider.Current());
        }

        public async Task<bool> CheckHealthAsync()
        {
            try
            {
                using (var response = await _http.GetAsync(_baseUrl + "/healthz").ConfigureAwait(false))
                    return response.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        /// <summary>
        /// Probes access by listing at most one OCR job. A blank ID returns false without a
        /// request, and a non-2xx status or any thrown error also gives false.
        /// </summary>
        public async Task<bool> CheckOrganizationAccessAsync(string organizationId)
        {
            if (string.IsNullOrWhiteSpace(organizationId)) return false;
            try
            {
                var url = _baseUrl + "/v1/organizations/" + organizationId + "/ocr-jobs?limit=1";
                using (var response = await _http.GetAsync(url).ConfigureAwait(false))
                    return response.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        /// <summary>
        /// Sends the image as a multipart form with a single part named file; mimeType must parse
        /// as a media type, or the header assignment throws before any request is made.
        /// </summary>
        public async Task<OcrJobResult> SubmitOcrJobAsync(string organizationId, byte[] image,
            string fileName, string mimeType)
        {
            using (var content = new MultipartFormDataContent())
            {
                var file = new ByteArrayContent(image);
                file.Headers.ContentType = MediaTypeHeaderValue.Parse(mimeType);
                content.Add(file, "file", fileName);

                var url = _baseUrl + "/v1/organizations/" + organizationId + "/ocr-jobs";
                using (var response = await _http.PostAsync(url, content).ConfigureAwait(false))
                    return await ReadJobResultAsync(response).ConfigureAwait(false);
            }
        }

        public async Task<OcrJobResult> GetOcrJobAsync(string organizationId, string jobId)
        {
            var url = _baseUrl + "/v1/organizations/" + organizationId + "/ocr-jobs/" + jobId;
            using (var response = await _http.GetAsync(url).ConfigureAwait(false))
                return await ReadJobResultAsync(response).ConfigureAwait(false);
        }

        /// <summary>
        /// A missing terminal name is replaced by the machine name, while a missing code or UID is
        /// sent as an empty string.
        /// </summary>
        public async Task<PluginActivationResult> ActivatePluginAsync(string activationCode,
            string terminalUid, string terminalName)
        {
            var body = new JObject
            {
                ["activationCode"] = activationCode ?? "",
                ["terminalUid"] = terminalUid ?? "",
                ["terminalName"] = terminalName ?? System.Environment.MachineName
            };
            using (var content = new StringContent(body.ToString(), Encoding.UTF8, "application/json"))
            using (var response = await _http.PostAsync(_baseUrl + "/v1/plugin/activate", content).ConfigureAwait(false))
            {
                var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var json = ParseObject(raw);
                // Refusal codes are checked first so that known refusals surface as
                // ActivationRefusedException; any other failure falls through to license parsing,
                // which may supply a message.
                if (!response.IsSuccessStatusCode && ActivationRefusal.TryParse(json, out var refusal))
                    throw new ActivationRefusedException(refusal);
                // The license may be nested under license or spread over the root object; a
                // non-JSON body parses as an empty object and gives a decision in the Unavailable
                // state.
                var license = ParseLicense(json["license"] as JObject ?? json);
                // Error text preference is the license's message or error, then the root error
                // field, then the localized fallback with the numeric status, for example 500.
                if (!response.IsSuccessStatusCode)
                    throw new BackendException(license.Message
                        ?? ExtractError(raw) ?? Strings.Format("Backend_HttpErrorFallback", (int)response.StatusCode));
                // The organization fields and the token are read from the root even when the
                // license was nested.
                return new PluginActivationResult
                {
                    OrganizationId = (string)json["organizationId"],
                    Organization = (string)json["organization"],
                    AccessToken = (string)json["accessToken"],
                    License = license
                };
            }
        }

        public async Task<LicenseDecision> CheckPluginLicenseAsync()
        {
            using (var response = await _http.GetAsync(_baseUrl + "/v1/plugin/license").ConfigureAwait(false))
            {
                var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var json = ParseObject(raw);
                var license = ParseLicense(json);
                // A decision in the body is returned even when the status code signals an error.
                if (json["state"] != null)
                    return license;
                // Reached only when the body has no state: an error status throws, while a success
                // still returns a decision that ParseLicense set to Unavailable.
                if (!response.IsSuccessStatusCode)
                    throw new BackendException(ExtractError(raw)
                        ?? Strings.Format("Backend_HttpErrorFallback", (int)response.StatusCode));
                return license;
            }
        }

        public async Task<OcrBudgetStatus> GetOcrBudgetStatusAsync()
        {
            using (var response = await _http.GetAsync(_baseUrl + "/v1/plugin/ocr-budget").ConfigureAwait(false))
            {
                var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    throw new BackendException(ExtractError(raw)
                        ?? Strings.Format("Backend_HttpErrorFallback", (int)response.StatusCode));
                var json = ParseObject(raw);
                // Omitted amounts default to 0 and an omitted unlimited defaults to true, so a
                // bare {} reads as an unlimited budget; RemainingTodayUsd stays null when omitted.
                return new OcrBudgetStatus
                {
                    DailyBudgetUsd = (double?)json["dailyBudgetUsd"] ?? 0,
                    ReservationUsd = (double?)json["reservationUsd"] ?? 0,
                    Unlimited = (bool?)json["unlimited"] ?? true,
                    UsageDate = (string)json["usageDate"],
                    SpentTodayUsd = (double?)json["spentTodayUsd"] ?? 0,
                    ReservedTodayUsd = (double?)json["reservedTodayUsd"] ?? 0,
                    RemainingTodayUsd = (double?)json["remainingTodayUsd"],
                    Tariff = ParseTariff(json["tariff"] as JObject),
                    Upgrade = ParseUpgrade(json["upgradeRecommendation"] as JObject)
                };
            }
        }

        public async Task<LatestPluginRelease> GetLatestPluginReleaseAsync()
        {
            using (var response = await _http.GetAsync(_baseUrl + "/v1/plugin/latest-release").ConfigureAwait(false))
            {
                // A 404 returns null without reading the body; other error statuses throw below.
                if (response.StatusCode == HttpStatusCode.NotFound)
                    return null;
                var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    throw new BackendException(ExtractError(raw)
                        ?? Strings.Format("Backend_HttpErrorFallback", (int)response.StatusCode));
                var json = ParseObject(raw);
                return new LatestPluginRelease
                {
                    Version = (string)json["version"],
                    Changelog = (string)json["changelog"],
                    Sha256 = (string)json["sha256"],
                    SignatureBase64 = (string)json["signatureBase64"],
                    DownloadUrl = (string)json["downloadUrl"]
                };
            }
        }

        /// <summary>
        /// downloadUrl must not be null. A value starting with http, which also covers https, is
        /// used as is; anything else is appended to the base, so /files/p.zip becomes the base plus
        /// that path, and relative paths need a leading slash.
        /// </summary>
        public async Task<byte[]> DownloadPluginReleaseAsync(string downloadUrl)
        {
            var url = downloadUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? downloadUrl
                : _baseUrl + downloadUrl;
            using (var response = await SendDownloadAsync(url).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                    throw new BackendException(ExtractError(
                            await response.Content.ReadAsStringAsync().ConfigureAwait(false))
                        ?? Strings.Format("Backend_HttpErrorFallback", (int)response.StatusCode));
                return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// A URL that is not absolute, or that matches the base in scheme, host and port, goes
        /// through _http with the bearer key. Any other host gets a request on _foreignHttp with
        /// every default header except Authorization, so the organization key is not copied to
        /// other hosts.
        /// </summary>
        private Task<HttpResponseMessage> SendDownloadAsync(string url)
        {
            var sameOrigin = !Uri.TryCreate(url, UriKind.Absolute, out var target)
                || (Uri.TryCreate(_baseUrl, UriKind.Absolute, out var baseUri)
                    && Uri.Compare(target, baseUri, UriComponents.SchemeAndServer,
                        UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) == 0);
            if (sameOrigin)
                return _http.GetAsync(url);
            var request = new HttpRequestMessage(HttpMethod.Get, target);
            foreach (var header in _http.DefaultRequestHeaders)
                if (!string.Equals(header.Key, "Authorization", StringComparison.OrdinalIgnoreCase))
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            return _foreignHttp.SendAsync(request);
        }

        public sealed class CreatedSupplier
        {
            public string Id { get; }
            public string Name { get; }
            public CreatedSupplier(string id, string name) { Id = id; Name = name; }
        }

        /// <summary>
        /// Rejects a blank organization ID before any request and sends null fields as empty
        /// strings. A 2xx response without a non-blank id and name still throws, so a caller always
        /// gets both values.
        /// </summary>
        public async Task<CreatedSupplier> CreateSupplierAsync(
            string organizationId, string name, string taxpayerIdNumber, string code)
        {
            if (string.IsNullOrWhiteSpace(organizationId))
                throw new ArgumentException(Strings.Get("Backend_OrganizationNotResolved"),
                    nameof(organizationId));

            var body = new JObject { ["name"] = name ?? "", ["taxpayerIdNumber"] = taxpayerIdNumber ?? "", ["code"] = code ?? "" };
            var url = _baseUrl + "/v1/organizations/" + organizationId + "/suppliers";
            using (var content = new StringContent(body.ToString(), Encoding.UTF8, "application/json"))
            using (var response = await _http.PostAsync(url, content).ConfigureAwait(false))
            {
                var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    throw new BackendException(ExtractError(raw)
                        ?? Strings.Format("Backend_HttpErrorFallback", (int)response.StatusCode));
                var json = ParseObject(raw);
                var id = (string)json["id"];
                var resolvedName = (string)json["name"];
                if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(resolvedName))
                    throw new BackendException(Strings.Get("Backend_SupplierCreationResponseMissing"));
                return new CreatedSupplier(id, resolvedName);
            }
        }

        /// <summary>
        /// Unlike the other readers, this one parses with JObject.Parse, so a success body that is
        /// not a JSON object throws a Newtonsoft parse error instead of becoming empty. createdAt
        /// is required, while completedAt and the costs stay nullable.
        /// </summary>
        private static async Task<OcrJobResult> ReadJobResultAsync(HttpResponseMessage response)
        {
            var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new BackendException(ExtractError(raw) ?? Strings.Format("Backend_HttpErrorFallback", (int)response.StatusCode));
            var json = JObject.Parse(raw);
            return new OcrJobResult
            {
                Id = (string)json["id"],
                Status = (string)json["status"],
                Provider = (string)json["provider"],
                Model = (string)json["model"],
                Result = json["result"] as JObject,
                CostUsdMin = (double?)json["costUsdMin"],
                CostUsdMax = (double?)json["costUsdMax"],
                ErrorCode = (string)json["errorCode"],
                ErrorMessage = (string)json["errorMessage"],
                CreatedAt = (DateTime)json["createdAt"],
                CompletedAt = (DateTime?)json["completedAt"]
            };
        }

        /// <summary>
        /// A null tariff yields null. A missing daily block parses as an empty object, so the daily
        /// counts become 0 and its timestamps and RemainingUnits stay null.
        /// </summary>
        private static OcrTariffStatus ParseTariff(JObject json)
        {
            if (json == null) return null;
            var daily = json["daily"] as JObject ?? new JObject();
            return new OcrTariffStatus
            {
                Enabled = (bool?)json["enabled"] ?? false,
                CostPerUnitUsd = (double?)json["costPerUnitUsd"] ?? 0,
                Daily = new OcrDailyTariffStatus
                {
                    WindowHours = (int?)daily["windowHours"] ?? 0,
                    WindowStartedAt = (DateTimeOffset?)daily["windowStartedAt"],
                    WindowResetsAt = (DateTimeOffset?)daily["windowResetsAt"],
                    AllowanceUnits = (double?)daily["allowanceUnits"] ?? 0,
                    SpentUnits = (double?)daily["spentUnits"] ?? 0,
                    ReservedUnits = (double?)daily["reservedUnits"] ?? 0,
                    RemainingUnits = (double?)daily["remainingUnits"]
                },
                Monthly = ParseMonthlyTariff(json["monthly"] as JObject)
            };
        }

        /// <summary>
        /// Returns null for a missing object or a blank package name. Only the reason text
        /// exhausted maps to MonthlyExhausted; any other or missing reason becomes Unavailable.
        /// </summary>
        private static TariffUpgradeRecommendation ParseUpgrade(JObject json)
        {
            var packageName = (string)json?["packageName"];
            if (string.IsNullOrWhiteSpace(packageName))
                return null;
            return new TariffUpgradeRecommendation
            {
                PackageName = packageName,
                MonthlyUnits = (double?)json["monthlyUnits"] ?? 0,
                PriceUah = (double?)json["priceUah"] ?? 0,
                Reason = (string)json["reason"] == "exhausted"
                    ? UpgradeReason.MonthlyExhausted
                    : UpgradeReason.Unavailable
            };
        }

        /// <summary>
        /// Missing dates fall back to default(DateTimeOffset), not null, and missing counts fall
        /// back to 0; only RemainingUnits keeps null.
        /// </summary>
        private static OcrMonthlyTariffStatus ParseMonthlyTariff(JObject json)
        {
            if (json == null) return null;
            return new OcrMonthlyTariffStatus
            {
                PaidUntil = (DateTimeOffset?)json["paidUntil"] ?? default(DateTimeOffset),
                PeriodStartedAt = (DateTimeOffset?)json["periodStartedAt"] ?? default(DateTimeOffset),
                AllowanceUnits = (double?)json["allowanceUnits"] ?? 0,
                TopupUnits = (double?)json["topupUnits"] ?? 0,
                SpentUnits = (double?)json["spentUnits"] ?? 0,
                ReservedUnits = (double?)json["reservedUnits"] ?? 0,
                RemainingUnits = (double?)json["remainingUnits"],
                Expired = (bool?)json["expired"] ?? false
            };
        }

        /// <summary>
        /// Returns null when the body is not a JSON object, has no error field, or holds a field
        /// that cannot be cast to a string, so callers can chain the localized fallback with ??.
        /// </summary>
        private static string ExtractError(string body)
        {
            try { return (string)JObject.Parse(body)["error"]; }
            catch { return null; }
        }

        /// <summary>
        /// Returns an empty object on any parse failure, including an empty body or a top-level
        /// array, so callers can index fields without null checks.
        /// </summary>
        private static JObject ParseObject(string body)
        {
            try { return JObject.Parse(body); }
            catch { return new JObject(); }
        }

        /// <summary>
        /// State is matched case-insensitively and falls back to Unavailable when missing or
        /// unknown. For source, underscores are stripped first, so some_value matches a member
        /// named SomeValue, with None as the fallback. ExternalState stays null when absent or
        /// unknown, and Message falls back to the error field.
        /// </summary>
        private static LicenseDecision ParseLicense(JObject json)
        {
            var decision = new LicenseDecision
            {
                State = Enum.TryParse<LicenseState>((string)json["state"], true, out var state)
                    ? state
                    : LicenseState.Unavailable,
                Code = (string)json["code"],
                Message = (string)json["message"] ?? (string)json["error"],
                Expiration = (DateTimeOffset?)json["expiration"],
                Source = Enum.TryParse<LicenseSource>(
                    ((string)json["source"] ?? string.Empty).Replace("_", string.Empty),
                    true,
                    out var source)
                    ? source
                    : LicenseSource.None,
                PaidUntil = (DateTimeOffset?)json["paidUntil"],
                GraceUntil = (DateTimeOffset?)json["graceUntil"],
                ExternalState = Enum.TryParse<LicenseState>((string)json["externalState"], true, out var externalState)
                    ? externalState
                    : (LicenseState?)null,
                PaymentRequired = (bool?)json["paymentRequired"] ?? false
            };
            return decision;
        }
    }
}
