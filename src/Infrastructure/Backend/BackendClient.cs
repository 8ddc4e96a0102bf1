/*
 * Wraps every HTTP call the plugin makes to its backend, over one HttpClient whose base URL,
 * bearer key, timeout and identity headers are set once in the constructor. The calls come in two
 * styles. License, budget, release, supplier and OCR calls throw BackendException on a non-success
 * status, with the server's "error" text or a localized fallback naming the status code. Feedback,
 * memory, environment, report and survey calls turn network faults and status codes into result
 * objects (delivered, rejected, retry later, not offered), so background senders can decide when
 * to try again. Shared helpers parse JSON leniently, gzip request bodies and read Retry-After
 * headers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using InvoiceAI.Application.AliasDictionary;
using InvoiceAI.Application.Feedback;
using InvoiceAI.Application.OrgMemory;
using InvoiceAI.Application.Surveys;
using InvoiceAI.Application.ProblemReports;
using InvoiceAI.Application.Workstation;
using InvoiceAI.Infrastructure.Licensing;
using InvoiceAI.Localization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace InvoiceAI.Infrastructure.Backend;

/// <summary>
/// Every request except a download sent to another host goes through _http, so its default headers
/// reach each endpoint alike.
/// </summary>
public sealed class BackendClient
{
    /// How long to ask away from a server that answers but has nothing for us: it predates the
    /// endpoint or does not offer this particular one. The reply is in hand, so asking again
    /// at once would only repeat the same answer.
    private static readonly TimeSpan UnsupportedServerRetry = TimeSpan.FromHours(6);

    /// <summary>
    /// The 30-second timeout surfaces as TaskCanceledException, which is one of the faults the
    /// tolerant methods catch and turn into a retry.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Kept only so SendDownloadAsync can build a second client over the same handler for links on
    /// another host.
    /// </summary>
    private readonly HttpMessageHandler? _handler;
    /// <summary>
    /// Stored without a trailing slash, and every path is appended starting with "/". For example,
    /// a base ending in "/api/" becomes one ending in "/api", and "/healthz" joins it with a single
    /// slash.
    /// </summary>
    private readonly string _baseUrl;

    /// <summary>
    /// Passes a null identity, so a caller that supplies no handler still gets the shared
    /// production identity headers.
    /// </summary>
    public BackendClient(string baseUrl, string organizationApiKey, HttpMessageHandler? handler = null)
        : this(baseUrl, organizationApiKey, handler, null) { }

    internal BackendClient(string baseUrl, string organizationApiKey, HttpMessageHandler? handler,
        IPluginIdentityProvider? identity)
    {
        // A null base URL becomes empty, which leaves only the path in each request URL.
        _baseUrl = (baseUrl ?? "").TrimEnd('/');
        // With a supplied handler, that handler carries every request. Tests can answer calls this
        // way without a network.
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.Timeout = TimeSpan.FromSeconds(30);
        _handler = handler;
        // An empty or null key adds no Authorization header at all, so requests go out without a
        // bearer token rather than with an empty one.
        if (!string.IsNullOrEmpty(organizationApiKey))
            _http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", organizationApiKey);

        // Production only (see SdkPluginIdentityProvider): a caller that passes its own handler
        // and no identity gets no identity headers.
        IPluginIdentityProvider? identitySource = identity;
        if (identity is null && handler is null) identitySource = SdkPluginIdentityProvider.Shared;
        // The identity is read once here and copied into the default headers, so later changes in
        // the provider do not reach this client.
        if (identitySource is not null)
            PluginIdentityHeaders.Apply(_http.DefaultRequestHeaders, identitySource.Current());
    }

    /// <summary>
    /// since is the dictionary version the caller already holds; null asks for the whole
    /// dictionary. Transport, timeout, IO and JSON faults come back as a Failed page, while any
    /// other exception propagates.
    /// </summary>
    public async Task<AliasDictionaryPage> GetAliasDictionaryAsync(int? since = null)
    {
        // For example, since = 42 gives ".../alias-dictionary?since=42"; with null, no query
        // string is added.
        var url = $"{_baseUrl}/v1/plugin/alias-dictionary" + (since is null ? "" : $"?since={since}");
        try
        {
            using var response = await _http.GetAsync(url).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // The failure text is the server's "error" field when the body is JSON that has one,
            // otherwise the bare status code, such as "503".
            if (!response.IsSuccessStatusCode) return AliasDictionaryPage.Failed(ExtractError(body) ?? ((int)response.StatusCode).ToString());

            // A body of "null" deserializes to null, and a payload without "entries" has null
            // Entries. Both are treated as a server fault rather than an empty dictionary.
            var payload = JsonConvert.DeserializeObject<AliasDictionaryPayload>(body);
            if (payload?.Entries is null)
                return AliasDictionaryPage.Failed("the server answered without a dictionary");

            // Null elements in the array are skipped without notice; every other entry is copied
            // field for field.
            var entries = payload.Entries
                .Where(entry => entry is not null)
                .Select(entry => new AliasEntry(entry.SupplierKey, entry.AliasKey, entry.TargetName, entry.Ready))
                .ToList();
            // The mode text goes through AliasModes.Parse, and the version, unchanged and
            // truncated flags pass through untouched for the caller to act on.
            return AliasDictionaryPage.Ok(AliasModes.Parse(payload.Mode), payload.Version, payload.Unchanged,
                payload.Truncated, entries);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or JsonException)
        {
            return AliasDictionaryPage.Failed(ex.Message);
        }
    }

    /// <summary>
    /// Only a 2xx counts as healthy. Every exception, including a timeout or a malformed base URL,
    /// is reported as false.
    /// </summary>
    public async Task<bool> CheckHealthAsync()
    {
        try
        {
            using var response = await _http.GetAsync($"{_baseUrl}/healthz").ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Lists at most one OCR job of the organization and takes a 2xx as proof of access. Blank ids
    /// are refused before any request.
    /// </summary>
    public async Task<bool> CheckOrganizationAccessAsync(string organizationId)
    {
        if (string.IsNullOrWhiteSpace(organizationId)) return false;
        try
        {
            var url = $"{_baseUrl}/v1/organizations/{organizationId}/ocr-jobs?limit=1";
            using var response = await _http.GetAsync(url).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// No exceptions are caught here, unlike the tolerant calls. MediaTypeHeaderValue.Parse throws
    /// on a malformed mimeType before anything is sent, and network faults propagate to the caller.
    /// </summary>
    public async Task<OcrJobResult> SubmitOcrJobAsync(string organizationId, byte[] image, string fileName, string mimeType)
    {
        using var content = new MultipartFormDataContent();
        var imageContent = new ByteArrayContent(image);
        imageContent.Headers.ContentType = MediaTypeHeaderValue.Parse(mimeType);
        // The image goes in a multipart part named "file" that carries the given file name.
        content.Add(imageContent, "file", fileName);

        var url = $"{_baseUrl}/v1/organizations/{organizationId}/ocr-jobs";
        using var response = await _http.PostAsync(url, content).ConfigureAwait(false);
        return await ReadJobResultAsync(response).ConfigureAwait(false);
    }

    /// <summary>
    /// Used to poll a submitted job; it reads its answer through ReadJobResultAsync, the same way
    /// as SubmitOcrJobAsync.
    /// </summary>
    public async Task<OcrJobResult> GetOcrJobAsync(string organizationId, string jobId)
    {
        var url = $"{_baseUrl}/v1/organizations/{organizationId}/ocr-jobs/{jobId}";
        using var response = await _http.GetAsync(url).ConfigureAwait(false);
        return await ReadJobResultAsync(response).ConfigureAwait(false);
    }

    public async Task<PluginActivationResult> ActivatePluginAsync(string activationCode, string terminalUid, string terminalName)
    {
        var payload = new JObject
        {
            ["activationCode"] = activationCode ?? "",
            ["terminalUid"] = terminalUid ?? "",
            ["terminalName"] = terminalName ?? Environment.MachineName,
        };
        using var content = new StringContent(payload.ToString(), Encoding.UTF8, "application/json");
        using var response = await _http.PostAsync($"{_baseUrl}/v1/plugin/activate", content).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        // ParseObject turns a non-JSON body (an HTML error page, say) into an empty object, so the
        // lookups below yield null instead of throwing.
        var json = ParseObject(body);
        // A structured refusal is looked for only on failure statuses. When ActivationRefusal
        // recognizes it, the caller gets a typed exception instead of a message.
        if (!response.IsSuccessStatusCode && ActivationRefusal.TryParse(json, out var refusal))
            throw new ActivationRefusedException(refusal);

        // A current server puts the decision in "license"; an older one states only the
        // top-level fields, which are read instead when the wrapper is absent.
        var license = ParseLicense((json["license"] as JObject) ?? json);
        // The message comes from the first non-null of these, in order: the policy's configuration
        // error for this license, the license message, the body's "error" field, and a localized
        // text with the status code.
        if (!response.IsSuccessStatusCode)
            throw new BackendException(LicenseAccessPolicy.ConfigurationError(license)
                ?? license.Message
                ?? ExtractError(body)
                ?? Strings.Format("Backend_HttpErrorFallback", (int)response.StatusCode));

        // On success the organization and token fields are null when the body lacks them; nothing
        // here requires them to be present.
        return new PluginActivationResult
        {
            OrganizationId = (string?)json["organizationId"],
            Organization = (string?)json["organization"],
            AccessToken = (string?)json["accessToken"],
            // The activation body carries the first license check, so the plugin never waits
            // for a round-trip it already allowed.
            License = license,
        };
    }

    /// <summary>
    /// A failure status whose body still carries "state" is returned as a decision, not thrown. For
    /// example, a 403 that states a license state is returned as that decision, while a 502 with an
    /// HTML body has no state and throws.
    /// </summary>
    public async Task<LicenseDecision> CheckPluginLicenseAsync()
    {
        using var response = await _http.GetAsync($"{_baseUrl}/v1/plugin/license").ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        var json = ParseObject(body);
        // Parsed before the status check, so a refused license still reaches the caller with its
        // code, message and dates.
        var decision = ParseLicense(json);
        if (json["state"] is null && !response.IsSuccessStatusCode)
            throw new BackendException(ExtractError(body)
                ?? Strings.Format("Backend_HttpErrorFallback", (int)response.StatusCode));
        return decision;
    }

    /// <summary>
    /// Sent through PostGzipJsonAsync, so the reply comes back as a FeedbackSendResult rather than
    /// an exception.
    /// </summary>
    public Task<FeedbackSendResult> PostMatchFeedbackAsync(string payloadJson)
    {
        return PostGzipJsonAsync("/v1/plugin/match-feedback", payloadJson);
    }

    /// Operator's answers to recomposition proposals, one gzip body however many are in it. It is
    /// the same disposition vocabulary as feedback, so the drain may treat the destinations alike.
    public Task<FeedbackSendResult> PostMatchReconciliationAsync(string payloadJson)
    {
        return PostGzipJsonAsync("/v1/plugin/match-reconciliation", payloadJson);
    }

    /// <summary>
    /// Shared by both feedback endpoints. A null payload is sent as a gzip of an empty body.
    /// Transport, timeout and IO faults become RetryLater with no delay.
    /// </summary>
    private async Task<FeedbackSendResult> PostGzipJsonAsync(string path, string payloadJson)
    {
        try
        {
            var bytes = Gzip(Encoding.UTF8.GetBytes(payloadJson ?? ""));
            using var content = new ByteArrayContent(bytes);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            // Content-Encoding gzip tells the server to inflate the body before reading it as
            // JSON.
            content.Headers.ContentEncoding.Add("gzip");
            using var response = await _http.PostAsync($"{_baseUrl}{path}", content).ConfigureAwait(false);
            var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // The reply body is read even on success because ExtractError needs it for the failure
            // texts.
            return ClassifyFeedbackResponse(response, ExtractError(responseBody));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return FeedbackSendResult.RetryLater(ex.Message);
        }
    }

    /// <summary>
    /// A 2xx counts as delivered. A 400, 404 or 413 is rejected, since resending the same body
    /// cannot change the answer. Every other status is retried.
    /// </summary>
    private static FeedbackSendResult ClassifyFeedbackResponse(HttpResponseMessage response, string? error)
    {
        var code = (int)response.StatusCode;
        if (response.IsSuccessStatusCode) return FeedbackSendResult.Delivered();
        if (code is 400 or 413 or 404)
            return FeedbackSendResult.Rejected(error ?? code.ToString());
        // auth, rate limit, throttle, or any 5xx: retry, a bit later if the server said so.
        return FeedbackSendResult.RetryLater(error ?? code.ToString(), RetryAfterOf(response));
    }

    /// <summary>
    /// A relative Retry-After is returned as is. An absolute date becomes the time left until it,
    /// clamped so a past date yields zero. With no header the result is null. For example, a date
    /// 90 seconds ahead gives 00:01:30.
    /// </summary>
    private static TimeSpan? RetryAfterOf(HttpResponseMessage response)
    {
        var retryAfter = response.Headers.RetryAfter;
        if (retryAfter?.Delta is { } delta) return delta;
        if (retryAfter?.Date is { } date)
        {
            var delay = date - DateTimeOffset.UtcNow;
            return delay > TimeSpan.Zero ? delay : TimeSpan.Zero;
        }
        return null;
    }

    /// <summary>
    /// The inner using must end before ToArray so the gzip stream writes its trailer. leaveOpen
    /// keeps the MemoryStream readable after the gzip stream is disposed.
    /// </summary>
    private static byte[] Gzip(byte[] data)
    {
        using var output = new MemoryStream();
        using (var gzip = new System.IO.Compression.GZipStream(output, System.IO.Compression.CompressionMode.Compress, leaveOpen: true))
            gzip.Write(data, 0, data.Length);
        return output.ToArray();
    }

    /// <summary>
    /// Throws on any non-success status.
    /// </summary>
    public async Task<OcrBudgetStatus> GetOcrBudgetStatusAsync()
    {
        using var response = await _http.GetAsync($"{_baseUrl}/v1/plugin/ocr-budget").ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new BackendException(ExtractError(body)
                ?? Strings.Format("Backend_HttpErrorFallback", (int)response.StatusCode));

        var json = ParseObject(body);
        // Missing amounts read as zero and a missing "unlimited" reads as true. The remaining
        // amount stays null when absent, which keeps "unknown" apart from zero.
        return new OcrBudgetStatus
        {
            DailyBudgetUsd = (double?)json["dailyBudgetUsd"] ?? 0,
            ReservationUsd = (double?)json["reservationUsd"] ?? 0,
            Unlimited = (bool?)json["unlimited"] ?? true,
            UsageDate = (string?)json["usageDate"],
            SpentTodayUsd = (double?)json["spentTodayUsd"] ?? 0,
            ReservedTodayUsd = (double?)json["reservedTodayUsd"] ?? 0,
            RemainingTodayUsd = (double?)json["remainingTodayUsd"],
            Tariff = ParseTariff(json["tariff"] as JObject),
            Upgrade = ParseUpgrade(json["upgradeRecommendation"] as JObject),
        };
    }

    /// <summary>
    /// A 404 is answered with null before the body is read; every other failure throws.
    /// </summary>
    public async Task<LatestPluginRelease?> GetLatestPluginReleaseAsync()
    {
        using var response = await _http.GetAsync($"{_baseUrl}/v1/plugin/latest-release").ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new BackendException(ExtractError(body)
                ?? Strings.Format("Backend_HttpErrorFallback", (int)response.StatusCode));

        var json = ParseObject(body);
        return new LatestPluginRelease
        {
            Version = (string?)json["version"],
            Changelog = (string?)json["changelog"],
            Sha256 = (string?)json["sha256"],
            SignatureBase64 = (string?)json["signatureBase64"],
            DownloadUrl = (string?)json["downloadUrl"],
        };
    }

    public async Task<byte[]> DownloadPluginReleaseAsync(string downloadUrl)
    {
        // A link starting with "http" in any case, which includes "https", is used as is. Anything
        // else is taken as a path on the backend and appended to the base URL.
        var absolute = downloadUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? downloadUrl
            : $"{_baseUrl}{downloadUrl}";
        // SendDownloadAsync decides whether the bearer key travels with this request.
        using var response = await SendDownloadAsync(absolute).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            throw new BackendException(ExtractError(body)
                ?? Strings.Format("Backend_HttpErrorFallback", (int)response.StatusCode));
        }
        // The whole package is read into memory, so its size is bounded only by what the server
        // sends and the 30-second timeout.
        return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
    }

    /// <summary>A link on another host gets the default headers except the organisation's bearer key.</summary>
    private Task<HttpResponseMessage> SendDownloadAsync(string url)
    {
        // Treated as the same origin when the link is not a parseable absolute URI, or when its
        // scheme, host and port all match the base URL. The same host over a different scheme or
        // port counts as foreign.
        var sameOrigin = !Uri.TryCreate(url, UriKind.Absolute, out var target)
            || (Uri.TryCreate(_baseUrl, UriKind.Absolute, out var baseUri)
                && Uri.Compare(target, baseUri, UriComponents.SchemeAndServer,
                    UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) == 0);
        if (sameOrigin)
            return _http.GetAsync(url);
        // Only default headers other than Authorization are copied, so the identity headers still
        // reach the other host but the organization key does not.
        var request = new HttpRequestMessage(HttpMethod.Get, target);
        foreach (var header in _http.DefaultRequestHeaders)
            if (!string.Equals(header.Key, "Authorization", StringComparison.OrdinalIgnoreCase))
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
        // Built only here, as release links on another host are rare; the handler stays _http's.
        var foreignHttp = _handler is null ? new HttpClient() : new HttpClient(_handler, false);
        // Keeps the same 30-second limit as ordinary calls.
        foreignHttp.Timeout = _http.Timeout;
        return foreignHttp.SendAsync(request);
    }

    /// <summary>
    /// A blank organization id throws ArgumentException before any request. Null name, tax number
    /// and code are sent as empty strings.
    /// </summary>
    public async Task<CreatedSupplier> CreateSupplierAsync(string organizationId, string name, string taxpayerIdNumber, string code)
    {
        if (string.IsNullOrWhiteSpace(organizationId))
            throw new System.ArgumentException(Strings.Get("Backend_OrganizationNotResolved"), nameof(organizationId));

        var payload = new JObject
        {
            ["name"] = name ?? "",
            ["taxpayerIdNumber"] = taxpayerIdNumber ?? "",
            ["code"] = code ?? "",
        };
        var url = $"{_baseUrl}/v1/organizations/{organizationId}/suppliers";
        using var content = new StringContent(payload.ToString(), Encoding.UTF8, "application/json");
        using var response = await _http.PostAsync(url, content).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new BackendException(ExtractError(body)
                ?? Strings.Format("Backend_HttpErrorFallback", (int)response.StatusCode));

        var json = ParseObject(body);
        var id = (string?)json["id"];
        var createdName = (string?)json["name"];
        // A 2xx without both a non-blank id and name still throws, so a CreatedSupplier never
        // holds blank values.
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(createdName))
            throw new BackendException(Strings.Get("Backend_SupplierCreationResponseMissing"));

        return new CreatedSupplier(id, createdName);
    }

    /// <summary>
    /// Shared by submit and poll. It uses JObject.Parse rather than ParseObject, so a success body
    /// that is not JSON throws instead of yielding an empty result.
    /// </summary>
    private static async Task<OcrJobResult> ReadJobResultAsync(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new BackendException(ExtractError(body)
                ?? Strings.Format("Backend_HttpErrorFallback", (int)response.StatusCode));

        var json = JObject.Parse(body);
        // Result keeps the raw JSON object, or null when "result" is missing or not an object.
        // CompletedAt stays null until the server gives one.
        return new OcrJobResult
        {
            Id = (string?)json["id"],
            Status = (string?)json["status"],
            Provider = (string?)json["provider"],
            Model = (string?)json["model"],
            Result = json["result"] as JObject,
            CostUsdMin = (double?)json["costUsdMin"],
            CostUsdMax = (double?)json["costUsdMax"],
            ErrorCode = (string?)json["errorCode"],
            ErrorMessage = (string?)json["errorMessage"],
            CreatedAt = (DateTime)json["createdAt"]!,
            CompletedAt = (DateTime?)json["completedAt"],
        };
    }

    /// <summary>
    /// Returns null when the budget has no tariff object. A missing "daily" object is read as
    /// empty, so Daily always exists, with zero counts and null times.
    /// </summary>
    private static OcrTariffStatus? ParseTariff(JObject? json)
    {
        if (json is null) return null;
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
                RemainingUnits = (double?)daily["remainingUnits"],
            },
            Monthly = ParseMonthlyTariff(json["monthly"] as JObject),
        };
    }

    /// <summary>
    /// A recommendation exists only when packageName is not blank. The reason "exhausted" maps to
    /// MonthlyExhausted; any other value, or none, maps to DailyNearLimit.
    /// </summary>
    private static TariffUpgradeRecommendation? ParseUpgrade(JObject? json)
    {
        var packageName = (string?)json?["packageName"];
        if (string.IsNullOrWhiteSpace(packageName)) return null;

        return new TariffUpgradeRecommendation
        {
            PackageName = packageName,
            MonthlyUnits = (double?)json?["monthlyUnits"] ?? 0,
            PriceUah = (double?)json?["priceUah"] ?? 0,
            Reason = (string?)json?["reason"] == "exhausted"
                ? UpgradeReason.MonthlyExhausted
                : UpgradeReason.DailyNearLimit,
        };
    }

    /// <summary>
    /// Returns null without a monthly object. Missing dates become the default DateTimeOffset and
    /// missing counts become zero, but RemainingUnits stays null.
    /// </summary>
    private static OcrMonthlyTariffStatus? ParseMonthlyTariff(JObject? json)
    {
        if (json is null) return null;
        return new OcrMonthlyTariffStatus
        {
            PaidUntil = (DateTimeOffset?)json["paidUntil"] ?? default,
            PeriodStartedAt = (DateTimeOffset?)json["periodStartedAt"] ?? default,
            AllowanceUnits = (double?)json["allowanceUnits"] ?? 0,
            TopupUnits = (double?)json["topupUnits"] ?? 0,
            SpentUnits = (double?)json["spentUnits"] ?? 0,
            ReservedUnits = (double?)json["reservedUnits"] ?? 0,
            RemainingUnits = (double?)json["remainingUnits"],
            Expired = (bool?)json["expired"] ?? false,
        };
    }

    /// <summary>
    /// Returns null when the body is not a JSON object, lacks "error", or holds something that
    /// cannot be cast to a string. Every failure is swallowed so callers can fall back to the
    /// status code.
    /// </summary>
    private static string? ExtractError(string body)
    {
        try { return (string?)JObject.Parse(body)["error"]; }
        catch { return null; }
    }

    /// <summary>
    /// Used wherever a bad body should read as "no fields" rather than throw. A JSON array or an
    /// empty body also yields an empty object.
    /// </summary>
    private static JObject ParseObject(string body)
    {
        try { return JObject.Parse(body); }
        catch { return new JObject(); }
    }

    /// <summary>
    /// A missing or unknown state becomes Unavailable. For the source, underscores are removed
    /// before a case-insensitive parse, so a value such as "a_b" is tried as "ab" and a snake-case
    /// wire name matches a PascalCase enum member.
    /// </summary>
    private static LicenseDecision ParseLicense(JObject json)
    {
        var state = Enum.TryParse<LicenseState>((string?)json["state"], ignoreCase: true, out var parsed)
            ? parsed
            : LicenseState.Unavailable;
        var source = Enum.TryParse<LicenseSource>(((string?)json["source"] ?? string.Empty)
                .Replace("_", string.Empty), ignoreCase: true, out var parsedSource)
            ? parsedSource
            : LicenseSource.None;
        // ExternalState is null, not a default state, when the field is absent or unrecognised.
        LicenseState? external = Enum.TryParse<LicenseState>(
            (string?)json["externalState"], ignoreCase: true, out var parsedExternal)
            ? parsedExternal
            : null;

        // Message falls back to the body's "error" field, so a plain error reply still explains
        // the decision.
        return new LicenseDecision
        {
            State = state,
            Code = (string?)json["code"],
            Message = (string?)json["message"] ?? (string?)json["error"],
            Expiration = (DateTimeOffset?)json["expiration"],
            Source = source,
            ExternalState = external,
            PaidUntil = (DateTimeOffset?)json["paidUntil"],
            GraceUntil = (DateTimeOffset?)json["graceUntil"],
            PaymentRequired = (bool?)json["paymentRequired"] ?? false,
            MatchFeedbackEnabled = (bool?)json["matchFeedbackEnabled"],
            PendingSurveyId = (string?)json["pendingSurveyId"],
            PendingReportReplyId = (string?)json["pendingReportReplyId"],
            AliasDictionary = ParseAliasAnnouncement(json["aliasDictionary"] as JObject),
            // A pre-licensing server produces a decision without a state; the caller must be
            // able to tell that apart from one the server made.
            FromServer = json["state"] is not null,
        };
    }

    /// <summary>
    /// Null when the license carries no alias object. Otherwise the mode goes through
    /// AliasModes.Parse and the version may be null.
    /// </summary>
    private static AliasAnnouncement? ParseAliasAnnouncement(JObject? json)
    {
        if (json is null) return null;
        return new AliasAnnouncement(AliasModes.Parse((string?)json["mode"]), (int?)json["version"]);
    }

    /// <summary>
    /// Transport, timeout and IO faults become RetryLater; a null payload is sent as an empty body.
    /// </summary>
    public async Task<EnvironmentSendOutcome> PutEnvironmentAsync(string payloadJson)
    {
        try
        {
            using var content = new StringContent(payloadJson ?? "", Encoding.UTF8, "application/json");
            using var response = await _http
                .PutAsync($"{_baseUrl}/v1/plugin/environment", content)
                .ConfigureAwait(false);
            return ClassifyEnvironmentResponse(response);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return EnvironmentSendOutcome.RetryLater;
        }
    }

    /// <summary>
    /// Only 204 means accepted. Any other 2xx, and 400, 404, 405, 413 or 501, is taken as the
    /// server not taking this data. For example, a 200 with a body gives NotSupported, while a 500
    /// or 429 gives RetryLater.
    /// </summary>
    private static EnvironmentSendOutcome ClassifyEnvironmentResponse(HttpResponseMessage response)
    {
        if (response.StatusCode == HttpStatusCode.NoContent)
            return EnvironmentSendOutcome.Accepted;
        var code = (int)response.StatusCode;
        if (response.IsSuccessStatusCode ||
            code is 400 or 404 or 405 or 413 or 501)
            return EnvironmentSendOutcome.NotSupported;
        return EnvironmentSendOutcome.RetryLater;
    }

    // The organization's own experience, the same two operations the server answers. The pushed
    // body is packed with gzip.
    public async Task<MemoryTransfer> PushOrgMemoryAsync(
        string companyScope, string mode, IReadOnlyList<MemoryEntry> entries)
    {
        // The entries are mapped before the try block, so an exception while reading them
        // propagates instead of becoming RetryLater. A null scope is sent as an empty company id.
        var payload = new OrgMemoryPushPayload
        {
            CompanyId = companyScope ?? "",
            Mode = mode,
            Entries = entries.Select(entry => new OrgMemoryEntryPayload
            {
                Kind = entry.Kind,
                Key = entry.Key,
                Value = entry.Value,
            }).ToList(),
        };
        try
        {
            // Packed the same way as PostGzipJsonAsync, with the payload serialized by Newtonsoft
            // first.
            var bytes = Gzip(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(payload)));
            using var content = new ByteArrayContent(bytes);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            content.Headers.ContentEncoding.Add("gzip");
            using var response = await _http
                .PostAsync($"{_baseUrl}/v1/plugin/org-memory/entries", content)
                .ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Every non-success status goes through Failure, which chooses between retrying and
            // treating the server as not offering memory.
            return response.IsSuccessStatusCode ? MemoryTransfer.Ok() : Failure(response, body);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return MemoryTransfer.RetryLater(ex.Message);
        }
    }

    /// A page after <paramref name="after"/> — the highest sequence this plugin has applied, zero
    /// at the start. The cursor is the server's, and every number here belongs to that scale.
    public async Task<MemoryPage> PullOrgMemoryAsync(string companyScope, long after, int limit)
    {
        // The scope is URI-escaped so any character in it survives as one query value. after and
        // limit are written as plain integers.
        var url = $"{_baseUrl}/v1/plugin/org-memory/entries?companyId="
                  + Uri.EscapeDataString(companyScope ?? "")
                  + $"&after={after}&limit={limit}";
        try
        {
            using var response = await _http.GetAsync(url).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return MemoryPage.Failed(Failure(response, body));

            // A missing or null "entries" is treated as a retryable fault, not as an empty page.
            var payload = JsonConvert.DeserializeObject<OrgMemoryPagePayload>(body);
            if (payload?.Entries is null)
                return MemoryPage.Failed(MemoryTransfer.RetryLater(
                    "the server answered without a page"));

            // Entries without a kind or with an empty key are dropped, and a null value is kept.
            // As a result a page can hold fewer entries than the server sent, while Next still
            // moves past them.
            var entries = payload.Entries
                .Where(entry => entry is not null && entry.Kind is not null && !string.IsNullOrEmpty(entry.Key))
                .Select(entry => new MemoryEntry(entry.Kind!, entry.Key, entry.Value))
                .ToList();
            // Next is the cursor for the following call, and More tells whether another page is
            // waiting.
            return MemoryPage.Of(entries, payload.Next, payload.More);
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or IOException or JsonException)
        {
            return MemoryPage.Failed(MemoryTransfer.RetryLater(ex.Message));
        }
    }

    /// What a non-success answer means for the two organization endpoints.
    ///
    /// A 404 without Retry-After is an endpoint that is not there at all, so it is left alone for
    /// <see cref="UnsupportedServerRetry"/>. It and a 503 are recorded as "this server does not
    /// offer this"; anything else is retried, after Retry-After when the server gave one.
    private static MemoryTransfer Failure(HttpResponseMessage response, string body)
    {
        // Worked cases: a 404 with no Retry-After gives a delay of six hours and
        // NotOfferedByServer. A 404 with "Retry-After: 60" is not treated as unsupported, so it
        // becomes RetryLater after 60 seconds. A 503 gives NotOfferedByServer with whatever delay
        // its header gave, possibly null. A 500 gives RetryLater.
        var delay = RetryAfterOf(response);
        var unsupported = response.StatusCode == HttpStatusCode.NotFound && delay is null;
        if (unsupported) delay = UnsupportedServerRetry;
        var error = ExtractError(body) ?? ((int)response.StatusCode).ToString();
        if (unsupported
            || response.StatusCode is HttpStatusCode.ServiceUnavailable)
            return MemoryTransfer.NotOfferedByServer(error, delay);
        return MemoryTransfer.RetryLater(error, delay);
    }

    public async Task<ProblemReportSendResult> PostProblemReportAsync(ProblemReportPayload report)
    {
        // The screenshot is Base64-encoded only when it has bytes; a null or empty image is sent
        // as null.
        var payload = new ProblemReportRequestPayload
        {
            Comment = report.Comment,
            Origin = report.Origin,
            ErrorSummary = report.ErrorSummary,
            OsVersion = report.OsVersion,
            Culture = report.Culture,
            LastDocumentId = report.LastDocumentId,
            Logs = report.Logs,
            Screenshot = report.Screenshot is { Length: > 0 } image ? Convert.ToBase64String(image) : null,
        };
        try
        {
            // The logs and screenshot can make this body large, so it is gzipped like the other
            // bulk uploads.
            var bytes = Gzip(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(payload)));
            using var content = new ByteArrayContent(bytes);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            content.Headers.ContentEncoding.Add("gzip");
            using var response = await _http
                .PostAsync($"{_baseUrl}/v1/plugin/problem-reports", content)
                .ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return ClassifyProblemReport(response.StatusCode, body);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // An unreachable network and an unhandled status both end as Unreachable, so the
            // caller sees one outcome for them.
            return ProblemReportSendResult.Unreachable(ex.Message);
        }
    }

    /// <summary>
    /// A 2xx is Sent, with an id when the body yields one. A 400 is Refused, 413 TooLarge, 429
    /// RateLimited, and 401 or 403 NotConnected. Everything else, 404 and 5xx included, is
    /// Unreachable.
    /// </summary>
    private static ProblemReportSendResult ClassifyProblemReport(HttpStatusCode status, string body)
    {
        var code = (int)status;
        var error = ExtractError(body) ?? code.ToString();
        if (code is >= 200 and < 300)
            return ProblemReportSendResult.Sent(ReadReportId(body));
        switch (status)
        {
            case HttpStatusCode.BadRequest:
                return ProblemReportSendResult.Refused(error);
            case HttpStatusCode.RequestEntityTooLarge:
                return ProblemReportSendResult.TooLarge(error);
            // 429 is matched by casting its number to HttpStatusCode.
            case (HttpStatusCode)429:
                return ProblemReportSendResult.RateLimited(error);
            case HttpStatusCode.Unauthorized:
            case HttpStatusCode.Forbidden:
                return ProblemReportSendResult.NotConnected(error);
            default:
                return ProblemReportSendResult.Unreachable(error);
        }
    }

    private static string? ReadReportId(string body)
    {
        try
        {
            // Only JsonException is caught here; a JSON body without an id simply gives a null id.
            return JsonConvert.DeserializeObject<ProblemReportCreatedPayload>(body)?.Id;
        }
        catch (JsonException)
        {
            return null; // the report reached the server even if its confirmation was mangled
        }
    }

    /// <summary>
    /// Returns null for any non-success status, a missing or blank reply, and transport or JSON
    /// faults, so null covers both "no reply yet" and "could not ask".
    /// </summary>
    public async Task<ReportReply?> GetReportReplyAsync(string reportId)
    {
        try
        {
            using var response = await _http
                .GetAsync(ReportReplyUrl(reportId))
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var payload = JsonConvert.DeserializeObject<ReportReplyPayload>(body);
            // A reply with blank text is treated as no reply, so the caller never shows an empty
            // answer.
            return payload is null || string.IsNullOrWhiteSpace(payload.Reply)
                ? null
                : new ReportReply(payload.Id, payload.Comment, payload.Reply, payload.RepliedAt);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException
                                   or JsonException)
        {
            return null;
        }
    }

    /// "I have seen this" for a report's reply, stamped with the reply it refers to.
    public async Task<bool> PostReportReplySeenAsync(string reportId, DateTimeOffset repliedAt)
    {
        try
        {
            // repliedAt is sent back as the stamp of the reply being acknowledged.
            var payload = JsonConvert.SerializeObject(new ReportReplySeenPayload { RepliedAt = repliedAt });
            using var content = new StringContent(payload, Encoding.UTF8, "application/json");
            using var response = await _http
                .PostAsync(ReportReplyUrl(reportId) + "/seen", content)
                .ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// The id is URI-escaped into one path segment; a null id gives an empty segment.
    /// </summary>
    private string ReportReplyUrl(string reportId) =>
        $"{_baseUrl}/v1/plugin/problem-reports/{Uri.EscapeDataString(reportId ?? "")}/reply";

    /// <summary>
    /// A 404 is NotAvailable. Any other failure status, and transport faults, give RetryLater. A
    /// 2xx body is checked and converted by ReadSurvey.
    /// </summary>
    public async Task<SurveyFetchResult> GetSurveyAsync(string surveyId)
    {
        try
        {
            using var response = await _http
                .GetAsync($"{_baseUrl}/v1/plugin/surveys/{Uri.EscapeDataString(surveyId ?? "")}")
                .ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // A server that has retired the invitation says so with a 404 and a message; keep that
            // message, because it is the only place the reason is written.
            if (response.StatusCode == HttpStatusCode.NotFound)
                return SurveyFetchResult.NotAvailable(ExtractError(body));
            if (!response.IsSuccessStatusCode)
                return SurveyFetchResult.RetryLater(ExtractError(body) ?? ((int)response.StatusCode).ToString());
            return ReadSurvey(body);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return SurveyFetchResult.RetryLater(ex.Message);
        }
    }

    /// <summary>
    /// Empty choices and empty text are sent as null rather than as empty values.
    /// </summary>
    public async Task<SurveySubmitResult> PostSurveyResponseAsync(
        string surveyId, IReadOnlyList<SurveyAnswer> answers)
    {
        // "contact" is set only when true, never written out as false.
        var payload = new SurveyAnswersPayload
        {
            Answers = answers.Select(answer => new SurveyAnswerPayload
            {
                QuestionId = answer.QuestionId,
                Score = answer.Score,
                Choices = answer.Choices.Count > 0 ? answer.Choices.ToList() : null,
                Text = answer.Text.Length > 0 ? answer.Text : null,
                Contact = answer.Contact ? true : (bool?)null,
            }).ToList(),
        };
        // Serialized before the try block, so a serialization fault propagates instead of becoming
        // RetryLater.
        var json = JsonConvert.SerializeObject(payload);
        try
        {
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await _http
                .PostAsync($"{_baseUrl}/v1/plugin/surveys/{Uri.EscapeDataString(surveyId ?? "")}/responses", content)
                .ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (response.IsSuccessStatusCode) return SurveySubmitResult.Delivered();
            var error = ExtractError(body) ?? ((int)response.StatusCode).ToString();
            // A 400 (an answer out of line with its scheme) and a 404 (the survey has been stopped)
            // will not be cured by sending the same body again; everything else might.
            return response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.NotFound
                ? SurveySubmitResult.Rejected(error)
                : SurveySubmitResult.RetryLater(error);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return SurveySubmitResult.RetryLater(ex.Message);
        }
    }

    /// <summary>
    /// A malformed body, a missing id or an empty question list is treated as a passing fault and
    /// gives RetryLater, not NotAvailable.
    /// </summary>
    private static SurveyFetchResult ReadSurvey(string body)
    {
        SurveyPayload? payload;
        try
        {
            payload = JsonConvert.DeserializeObject<SurveyPayload>(body);
        }
        catch (JsonException e)
        {
            return SurveyFetchResult.RetryLater(e.Message);
        }
        if (payload is null || string.IsNullOrEmpty(payload.Id) || payload.Questions is not { Count: > 0 })
            return SurveyFetchResult.RetryLater("the server answered without a survey");

        // Questions are built in server order, and the first one that cannot be shown stops the
        // whole survey.
        var questions = new List<SurveyQuestion>();
        foreach (var question in payload.Questions)
        {
            if (question is null || !TryKind(question.Kind, out var kind) || string.IsNullOrEmpty(question.Id))
                // A question type this build does not know how to ask: the survey cannot be shown
                // in full, so it is not shown at all — asking three of four questions and
                // presenting the result as this person's answers is the failure to avoid.
                return SurveyFetchResult.NotAvailable("the survey has a question this plugin cannot show");
            // A null prompt becomes empty and null choices become an empty list, so question
            // objects never hold null text or lists.
            questions.Add(new SurveyQuestion(question.Id, kind, question.Prompt ?? "", question.Required,
                question.Choices ?? new List<string>(), question.Multiple, question.AllowComment,
                question.AllowContact));
        }
        // A null title becomes empty, while the intro and the show limit pass through as they
        // came.
        return SurveyFetchResult.Found(new SurveyDefinition(payload.Id, payload.Title ?? "", payload.Intro,
            payload.MaxShows, questions));
    }

    /// <summary>
    /// Matches exact lower-case names only, so "NPS" is unknown. On false the Text value is only a
    /// placeholder that ReadSurvey never uses.
    /// </summary>
    private static bool TryKind(string? kind, out SurveyQuestionKind parsed)
    {
        switch (kind)
        {
            case "nps":
                parsed = SurveyQuestionKind.Nps;
                return true;
            case "csat":
                parsed = SurveyQuestionKind.Csat;
                return true;
            case "choice":
                parsed = SurveyQuestionKind.Choice;
                return true;
            case "text":
                parsed = SurveyQuestionKind.Text;
                return true;
            default:
                parsed = SurveyQuestionKind.Text;
                return false;
        }
    }

    /// <summary>
    /// An immutable id and name pair; CreateSupplierAsync builds one only after checking that both
    /// are non-blank.
    /// </summary>
    public sealed class CreatedSupplier
    {
        public string Id { get; }
        public string Name { get; }

        public CreatedSupplier(string id, string name)
        {
            Id = id;
            Name = name;
        }
    }
}
