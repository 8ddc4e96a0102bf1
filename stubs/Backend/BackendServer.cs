// Stands in for the plug-in maker's backend: the HTTP server on 127.0.0.1 that routes each /v1 call.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace InvoiceAI.Stubs.Backend
{
    /// <summary>
    /// The maker's backend in miniature: state in memory, every answer computed from the request and that
    /// state. Its licence answers always refuse. Start it with <see cref="Start"/>, stop it with
    /// <see cref="Dispose"/>.
    /// </summary>
    public sealed partial class BackendServer : IDisposable
    {
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        private readonly BackendState _state;
        private HttpListener _listener;

        public BackendServer(BackendSeed seed = null)
        {
            _state = new BackendState(seed);
        }

        /// <summary>http://127.0.0.1:port, no trailing slash; null until started.</summary>
        public string BaseUrl { get; private set; }

        /// <summary>Listens on 127.0.0.1; port 0 takes a free one. Returns <see cref="BaseUrl"/>.</summary>
        public string Start(int port = 0)
        {
            if (port == 0) port = FreePort();
            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            BaseUrl = $"http://127.0.0.1:{port}";
            Task.Run(ListenAsync);
            return BaseUrl;
        }

        public void Stop()
        {
            var listener = _listener;
            _listener = null;
            if (listener == null) return;
            listener.Stop();
            listener.Close();
        }

        public void Dispose() => Stop();

        /// <summary>Reads the state under the server's lock (for tests).</summary>
        public T Read<T>(Func<BackendState, T> read)
        {
            lock (_state) return read(_state);
        }

        /// <summary>Writes (or rewrites) the support team's reply to a report; returns its repliedAt.</summary>
        public DateTimeOffset WriteReply(string reportId, string reply)
        {
            lock (_state)
            {
                if (!_state.Reports.TryGetValue(reportId, out var report))
                    throw new KeyNotFoundException("no problem report " + reportId);
                report.Reply = reply;
                report.RepliedAt = DateTimeOffset.UtcNow;
                return report.RepliedAt.Value;
            }
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task ListenAsync()
        {
            var listener = _listener;
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                catch (HttpListenerException)
                {
                    continue;
                }
                _ = Task.Run(() => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            Reply reply;
            try
            {
                var call = ReadCall(context.Request);
                if (call == null) reply = Error(400, "the body is not valid gzip");
                else lock (_state) reply = Route(call);
            }
            catch (Exception ex)
            {
                reply = Error(500, ex.Message);
            }
            try
            {
                var response = context.Response;
                response.StatusCode = reply.Status;
                var bytes = reply.Bytes
                            ?? (reply.Json == null ? null : Encoding.UTF8.GetBytes(reply.Json.ToString(Formatting.None)));
                if (bytes != null)
                {
                    response.ContentType = reply.ContentType;
                    response.ContentLength64 = bytes.Length;
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                response.Close();
            }
            catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException)
            {
                // the caller went away
            }
        }

        /// <summary>Null when a gzip body does not unpack.</summary>
        private static Call ReadCall(HttpListenerRequest request)
        {
            byte[] body;
            using (var buffer = new MemoryStream())
            {
                request.InputStream.CopyTo(buffer);
                body = buffer.ToArray();
            }
            if ((request.Headers["Content-Encoding"] ?? "").IndexOf("gzip", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                try
                {
                    using var gzip = new GZipStream(new MemoryStream(body), CompressionMode.Decompress);
                    using var plain = new MemoryStream();
                    gzip.CopyTo(plain);
                    body = plain.ToArray();
                }
                catch (Exception ex) when (ex is InvalidDataException or IOException)
                {
                    return null;
                }
            }
            return new Call
            {
                Method = request.HttpMethod,
                Segments = request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray(),
                Query = request.QueryString,
                Headers = request.Headers,
                Body = body,
            };
        }

        private Reply Route(Call call)
        {
            if (call.Is("GET", "healthz")) return Json(200, new JObject { ["status"] = "ok" });
            if (call.Is("POST", "v1/plugin/activate")) return Activate(call);
            // The release feed is public, so an unactivated workstation still sees (and fails to verify) updates.
            if (call.Is("GET", "v1/plugin/latest-release")) return LatestRelease();
            if (call.Is("GET", "v1/plugin/releases/*")) return Download(call.Args[0]);

            var bearer = call.Headers["Authorization"] ?? "";
            var org = _state.OrgByKey(bearer.StartsWith("Bearer ", StringComparison.Ordinal) ? bearer.Substring(7).Trim() : null);
            if (call.Is("GET", "v1/plugin/license")) return License(org);
            if (org == null) return Error(401, "invalid plugin credentials");
            if (call.Segments.Length > 2 && call.Segments[0] == "v1" && call.Segments[1] == "organizations"
                && call.Segments[2] != org.Id)
                return Error(403, "the key does not belong to this organisation");

            if (call.Is("GET", "v1/organizations/*/ocr-jobs")) return ListJobs(call, org);
            if (call.Is("POST", "v1/organizations/*/ocr-jobs")) return SubmitJob(call, org);
            if (call.Is("GET", "v1/organizations/*/ocr-jobs/*")) return GetJob(org, call.Args[1]);
            if (call.Is("POST", "v1/organizations/*/suppliers")) return CreateSupplier(call, org);
            if (call.Is("GET", "v1/plugin/ocr-budget")) return Budget(org);
            if (call.Is("GET", "v1/plugin/alias-dictionary")) return AliasDictionary(call, org);
            if (call.Is("POST", "v1/plugin/match-feedback")) return MatchFeedback(call, org);
            if (call.Is("POST", "v1/plugin/match-reconciliation")) return Reconciliation(call, org);
            if (call.Is("PUT", "v1/plugin/environment")) return Environment(call, org);
            if (call.Is("POST", "v1/plugin/org-memory/entries")) return PushMemory(call, org);
            if (call.Is("GET", "v1/plugin/org-memory/entries")) return PullMemory(call, org);
            if (call.Is("POST", "v1/plugin/problem-reports")) return CreateReport(call, org);
            if (call.Is("GET", "v1/plugin/problem-reports/*/reply")) return GetReply(org, call.Args[0]);
            if (call.Is("POST", "v1/plugin/problem-reports/*/reply/seen")) return MarkReplySeen(call, org, call.Args[0]);
            if (call.Is("GET", "v1/plugin/surveys/*")) return GetSurvey(org, call.Args[0]);
            if (call.Is("POST", "v1/plugin/surveys/*/responses")) return AnswerSurvey(call, org, call.Args[0]);
            return Error(404, "no such endpoint");
        }

        // ---- licence: always refused ----

        private Reply Activate(Call call)
        {
            var body = ParseObject(call.Body);
            if (body == null) return Error(400, "the body is not a JSON object");
            var code = ((string)body["activationCode"] ?? "").Trim();
            var reported = (call.Headers["X-Syrve-Crm-Ids"] ?? "").Split(',')
                .Select(id => id.Trim()).Where(id => id.Length > 0).Distinct().ToList();
            var company = Uri.UnescapeDataString(call.Headers["X-Syrve-Company-Name"] ?? "");

            Reply Refusal(int status, string reason, string message, IEnumerable<string> expected) =>
                Json(status, new JObject
                {
                    ["code"] = reason,
                    ["message"] = message,
                    ["expectedCrmIds"] = new JArray(expected),
                    ["reportedCrmIds"] = new JArray(reported),
                    ["reportedCompany"] = company,
                });

            if (reported.Count == 0)
                return Refusal(403, "crm_unknown", "the back office reported no CRM id", new string[0]);
            var seeded = _state.Seed.ActivationCodes.FirstOrDefault(known => known.Code == code);
            if (seeded?.State == "used")
                return Refusal(409, "activation_code_used", "this activation code has been used", new string[0]);
            if (seeded?.State == "revoked")
                return Refusal(410, "activation_code_revoked", "this activation code has been revoked", new string[0]);
            if (seeded != null && seeded.CrmIds.Count > 0 && !seeded.CrmIds.Intersect(reported).Any())
                return Refusal(403, "crm_mismatch", "this activation code belongs to another venue", seeded.CrmIds);

            var message = code.Length == 0
                ? "no activation code was given"
                : "activation is refused: this server issues no licences";
            return Json(403, new JObject { ["state"] = "denied", ["message"] = message, ["error"] = message });
        }

        private Reply License(OrgState org)
        {
            if (org == null)
                return Json(403, new JObject
                {
                    ["state"] = "denied",
                    ["code"] = "not_activated",
                    ["message"] = "this workstation is not activated: its key belongs to no organisation",
                });

            var seed = org.Seed;
            var body = new JObject
            {
                ["state"] = "denied",
                ["code"] = seed.DeniedCode ?? "license_inactive",
                ["message"] = seed.DeniedMessage ?? $"the licence of {seed.Name ?? seed.Id} is not active",
                ["source"] = "external",
                ["paymentRequired"] = seed.PaymentRequired,
                ["pendingSurveyId"] = PendingSurvey(org)?.Id,
                ["pendingReportReplyId"] = _state.Reports.Values
                    .Where(report => report.OrganizationId == org.Id && report.HasUnseenReply)
                    .OrderBy(report => report.RepliedAt).FirstOrDefault()?.Id,
            };
            if (seed.MatchFeedbackEnabled != null) body["matchFeedbackEnabled"] = seed.MatchFeedbackEnabled;
            if (seed.AliasMode != null)
                body["aliasDictionary"] = new JObject { ["mode"] = seed.AliasMode, ["version"] = AliasVersion() };
            return Json(403, body);
        }

        // ---- OCR jobs and budget ----

        private static Reply ListJobs(Call call, OrgState org)
        {
            var limit = int.TryParse(call.Query["limit"], out var asked) ? Math.Max(1, Math.Min(100, asked)) : 20;
            var jobs = org.Jobs.AsEnumerable().Reverse().Take(limit).Select(job => job.ToJson());
            return Json(200, new JObject { ["items"] = new JArray(jobs) });
        }

        private static Reply GetJob(OrgState org, string id)
        {
            var job = org.Jobs.FirstOrDefault(known => known.Id == id);
            return job == null ? Error(404, "no such OCR job") : Json(200, job.ToJson());
        }

        private static Reply SubmitJob(Call call, OrgState org)
        {
            var file = FilePart(call);
            if (file == null) return Error(400, "the multipart field 'file' is missing");
            if (file.Value.Bytes.Length == 0) return Error(400, "the file is empty");
            var now = DateTime.UtcNow;
            var usage = new Usage(org, now);
            var refusal = usage.Refusal();
            if (refusal != null) return refusal;

            var outcome = InvoiceReader.Read(file.Value.Bytes);
            var units = outcome.Result == null ? 0 : outcome.Pages;
            var job = new OcrJob
            {
                Id = Guid.NewGuid().ToString("N"),
                FileName = file.Value.Name,
                Status = outcome.Result == null ? "failed" : "succeeded",
                CreatedAt = now,
                CompletedAt = DateTime.UtcNow,
                Result = outcome.Result,
                ErrorCode = outcome.ErrorCode,
                ErrorMessage = outcome.ErrorMessage,
                Units = units,
                CostUsd = units * org.Seed.CostPerPageUsd,
            };
            org.Jobs.Add(job);
            return Json(201, job.ToJson());
        }

        private static Reply Budget(OrgState org)
        {
            var now = DateTime.UtcNow;
            var usage = new Usage(org, now);
            var seed = org.Seed;
            var body = new JObject
            {
                ["dailyBudgetUsd"] = seed.DailyBudgetUsd ?? 0m,
                ["reservationUsd"] = seed.CostPerPageUsd,
                ["unlimited"] = seed.DailyBudgetUsd == null,
                ["usageDate"] = now.ToString("yyyy-MM-dd"),
                ["spentTodayUsd"] = usage.SpentTodayUsd,
                ["reservedTodayUsd"] = 0m,
                ["remainingTodayUsd"] = seed.DailyBudgetUsd == null
                    ? null
                    : (decimal?)Math.Max(0m, seed.DailyBudgetUsd.Value - usage.SpentTodayUsd),
                ["tariff"] = null,
                ["upgradeRecommendation"] = null,
            };
            var tariff = seed.Tariff;
            if (tariff == null) return Json(200, body);

            body["tariff"] = new JObject
            {
                ["enabled"] = true,
                ["costPerUnitUsd"] = seed.CostPerPageUsd,
                ["daily"] = new JObject
                {
                    ["windowHours"] = tariff.WindowHours,
                    ["windowStartedAt"] = usage.WindowStart,
                    ["windowResetsAt"] = usage.WindowStart.AddHours(tariff.WindowHours),
                    ["allowanceUnits"] = tariff.DailyUnits ?? 0m,
                    ["spentUnits"] = usage.WindowUnits,
                    ["reservedUnits"] = 0m,
                    ["remainingUnits"] = usage.DailyRemaining,
                },
                ["monthly"] = tariff.Monthly == null ? null : new JObject
                {
                    ["paidUntil"] = tariff.Monthly.PaidUntil,
                    ["periodStartedAt"] = usage.PeriodStart,
                    ["allowanceUnits"] = tariff.Monthly.AllowanceUnits,
                    ["topupUnits"] = tariff.Monthly.TopupUnits,
                    ["spentUnits"] = usage.PeriodUnits,
                    ["reservedUnits"] = 0m,
                    ["remainingUnits"] = usage.MonthlyRemaining,
                    ["expired"] = usage.Expired,
                },
            };
            bool Low(decimal? remaining, decimal allowance) => remaining != null && allowance > 0 && remaining <= allowance * 0.2m;
            var exhausted = usage.Expired || usage.MonthlyRemaining <= 0;
            if (!string.IsNullOrWhiteSpace(tariff.Upgrade?.PackageName)
                && (exhausted || Low(usage.DailyRemaining, tariff.DailyUnits ?? 0)
                    || Low(usage.MonthlyRemaining, (tariff.Monthly?.AllowanceUnits ?? 0) + (tariff.Monthly?.TopupUnits ?? 0))))
                body["upgradeRecommendation"] = new JObject
                {
                    ["packageName"] = tariff.Upgrade.PackageName,
                    ["monthlyUnits"] = tariff.Upgrade.MonthlyUnits,
                    ["priceUah"] = tariff.Upgrade.PriceUah,
                    ["reason"] = exhausted ? "exhausted" : "running_low",
                };
            return Json(200, body);
        }

        /// <summary>An organisation's use of OCR, from its job ledger, against its seeded budget and tariff.</summary>
        private sealed class Usage
        {
            private readonly SeedOrganization _seed;

            public Usage(OrgState org, DateTime now)
            {
                _seed = org.Seed;
                SpentTodayUsd = org.Jobs.Where(job => job.CreatedAt.Date == now.Date).Sum(job => job.CostUsd);
                var tariff = _seed.Tariff;
                if (tariff == null) return;
                var window = TimeSpan.FromHours(Math.Max(1, tariff.WindowHours)).Ticks;
                WindowStart = new DateTime(now.Ticks - now.Ticks % window, DateTimeKind.Utc);
                WindowUnits = org.Jobs.Where(job => job.CreatedAt >= WindowStart).Sum(job => job.Units);
                DailyRemaining = tariff.DailyUnits == null ? null : (decimal?)Math.Max(0m, tariff.DailyUnits.Value - WindowUnits);
                if (tariff.Monthly == null) return;
                // The current paid month: the last monthly step back from paidUntil that is not in the future.
                var paidUntil = tariff.Monthly.PaidUntil;
                var months = (paidUntil.Year - now.Year) * 12 + paidUntil.Month - now.Month;
                PeriodStart = paidUntil.AddMonths(now > paidUntil.UtcDateTime ? -1 : -months);
                if (PeriodStart.UtcDateTime > now) PeriodStart = PeriodStart.AddMonths(-1);
                PeriodUnits = org.Jobs.Where(job => job.CreatedAt >= PeriodStart.UtcDateTime).Sum(job => job.Units);
                MonthlyRemaining = Math.Max(0m, tariff.Monthly.AllowanceUnits + tariff.Monthly.TopupUnits - PeriodUnits);
                Expired = now > tariff.Monthly.PaidUntil.UtcDateTime;
            }

            public decimal SpentTodayUsd { get; }
            public DateTime WindowStart { get; }
            public decimal WindowUnits { get; }
            public decimal? DailyRemaining { get; }
            public DateTimeOffset PeriodStart { get; }
            public decimal PeriodUnits { get; }
            public decimal? MonthlyRemaining { get; }
            public bool Expired { get; }

            /// <summary>Why one more job may not run, or null.</summary>
            public Reply Refusal()
            {
                if (_seed.DailyBudgetUsd != null && SpentTodayUsd + _seed.CostPerPageUsd > _seed.DailyBudgetUsd)
                    return Error(429, "daily OCR budget exhausted");
                if (Expired) return Error(402, "the OCR package has expired");
                if (DailyRemaining <= 0) return Error(429, "daily OCR allowance exhausted");
                if (MonthlyRemaining <= 0) return Error(429, "monthly OCR allowance exhausted");
                return null;
            }
        }

        // ---- releases: staged zips, never signed ----

        private FileInfo StagedRelease(out Version version)
        {
            version = null;
            FileInfo latest = null;
            var folder = _state.Seed.ReleasesDir;
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return null;
            foreach (var file in new DirectoryInfo(folder).GetFiles("*.zip"))
            {
                var match = Regex.Match(file.Name, @"\d+\.\d+\.\d+");
                if (!match.Success) continue;
                var found = Version.Parse(match.Value);
                if (version != null && found <= version) continue;
                version = found;
                latest = file;
            }
            return latest;
        }

        private Reply LatestRelease()
        {
            var file = StagedRelease(out var version);
            if (file == null) return Error(404, "no release is published");
            var notes = Path.ChangeExtension(file.FullName, ".txt");
            using var sha = SHA256.Create();
            var digest = sha.ComputeHash(File.ReadAllBytes(file.FullName));
            return Json(200, new JObject
            {
                ["version"] = version.ToString(),
                ["changelog"] = File.Exists(notes) ? File.ReadAllText(notes) : "",
                ["sha256"] = BitConverter.ToString(digest).Replace("-", "").ToLowerInvariant(),
                // There is no signing key here: the release goes out unsigned and fails the plug-in's check.
                ["signatureBase64"] = "",
                ["downloadUrl"] = "/v1/plugin/releases/" + Uri.EscapeDataString(file.Name),
            });
        }

        private Reply Download(string name)
        {
            var folder = _state.Seed.ReleasesDir;
            var file = string.IsNullOrEmpty(folder) || !Directory.Exists(folder)
                ? null
                : new DirectoryInfo(folder).GetFiles("*.zip").FirstOrDefault(staged => staged.Name == name);
            return file == null
                ? Error(404, "no such release")
                : new Reply { Status = 200, Bytes = File.ReadAllBytes(file.FullName), ContentType = "application/zip" };
        }

        // ---- suppliers ----

        private static Reply CreateSupplier(Call call, OrgState org)
        {
            var body = ParseObject(call.Body);
            if (body == null) return Error(400, "the body is not a JSON object");
            var name = ((string)body["name"] ?? "").Trim();
            if (name.Length == 0) return Error(400, "the supplier name is required");
            var digits = new string(((string)body["taxpayerIdNumber"] ?? "").Where(char.IsDigit).ToArray());
            if (org.Suppliers.Any(known => string.Equals(known.Name, name, StringComparison.OrdinalIgnoreCase)))
                return Error(409, "supplier with this name already exists");
            if (digits.Length > 0 && org.Suppliers.Any(known => known.TaxpayerDigits == digits))
                return Error(409, "supplier with this taxpayer number already exists");
            var supplier = new SupplierRecord
            {
                Id = Guid.NewGuid().ToString("D"),
                Name = name,
                TaxpayerDigits = digits,
                Code = ((string)body["code"] ?? "").Trim(),
            };
            org.Suppliers.Add(supplier);
            return Json(201, new JObject { ["id"] = supplier.Id, ["name"] = supplier.Name });
        }

        // ---- plumbing ----

        /// <summary>The multipart part named "file".</summary>
        private static (string Name, byte[] Bytes)? FilePart(Call call)
        {
            var boundary = Regex.Match(call.Headers["Content-Type"] ?? "", @"boundary=""?([^"";]+)""?", RegexOptions.IgnoreCase);
            if (!boundary.Success) return null;
            foreach (var part in Latin1.GetString(call.Body).Split(new[] { "--" + boundary.Groups[1].Value }, StringSplitOptions.None))
            {
                var headerEnd = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (headerEnd < 0) continue;
                var headers = part.Substring(0, headerEnd);
                if (!Regex.IsMatch(headers, @";\s*name=""?file""?\s*(;|$)", RegexOptions.IgnoreCase | RegexOptions.Multiline)) continue;
                var name = Regex.Match(headers, @"filename=""?([^"";\r\n]*)""?", RegexOptions.IgnoreCase).Groups[1].Value;
                var content = part.Substring(headerEnd + 4);
                if (content.EndsWith("\r\n", StringComparison.Ordinal)) content = content.Substring(0, content.Length - 2);
                return (name, Latin1.GetBytes(content));
            }
            return null;
        }

        /// <summary>Null unless the body is one JSON object; date strings stay strings.</summary>
        private static JObject ParseObject(byte[] body)
        {
            try
            {
                using var reader = new JsonTextReader(new StringReader(Encoding.UTF8.GetString(body)))
                {
                    DateParseHandling = DateParseHandling.None,
                };
                return JToken.ReadFrom(reader) as JObject;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static Reply Json(int status, JToken body) =>
            new Reply { Status = status, Json = body, ContentType = "application/json; charset=utf-8" };

        private static Reply Error(int status, string message) => Json(status, new JObject { ["error"] = message });

        private static Reply NoContent() => new Reply { Status = 204 };

        private sealed class Reply
        {
            public int Status;
            public JToken Json;
            public byte[] Bytes;
            public string ContentType;
        }

        private sealed class Call
        {
            public string Method;
            public string[] Segments;
            public NameValueCollection Query;
            public NameValueCollection Headers;
            public byte[] Body;

            /// <summary>The path parts matched by "*" in the last <see cref="Is"/> that matched.</summary>
            public string[] Args;

            public bool Is(string method, string pattern)
            {
                var parts = pattern.Split('/');
                if (method != Method || parts.Length != Segments.Length) return false;
                var args = new List<string>();
                for (var i = 0; i < parts.Length; i++)
                {
                    if (parts[i] == "*") args.Add(Segments[i]);
                    else if (parts[i] != Segments[i]) return false;
                }
                Args = args.ToArray();
                return true;
            }
        }
    }
}
