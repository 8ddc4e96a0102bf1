// Stands in for the plug-in maker's backend: the /v1/plugin calls for feedback, aliases, environment, memory, reports and surveys.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace InvoiceAI.Stubs.Backend
{
    public sealed partial class BackendServer
    {
        private static readonly HashSet<string> Decisions = new HashSet<string>
        {
            "accepted_ready", "accepted_memory", "picked_from_list", "picked_by_search", "confirmed_review", "created_product",
        };

        private static readonly string[] IntFields = { "dotNetRelease", "windowsBuild", "windowsUbr", "osBits", "processBits", "screenDpi" };
        private static readonly string[] BoolFields = { "remoteSession", "proxyConfigured" };
        private static readonly string[] TextFields = { "windowsKind", "systemUiLanguage", "systemLocale", "interfaceLanguage", "devExpressVersion" };

        /// <summary>Null while nothing is published.</summary>
        private int? AliasVersion() => _state.Aliases.Version == 0 ? (int?)null : _state.Aliases.Version;

        /// <summary>The first survey offered to the organisation, still running and not yet answered by it.</summary>
        private SeedSurvey PendingSurvey(OrgState org) =>
            _state.Seed.Surveys.FirstOrDefault(survey => Offered(survey, org) && !survey.Retired
                                                         && !org.SurveyResponses.ContainsKey(survey.Id));

        private static bool Offered(SeedSurvey survey, OrgState org) =>
            survey.Organizations.Count == 0 || survey.Organizations.Contains(org.Id);

        // ---- alias dictionary and match feedback ----

        private Reply AliasDictionary(Call call, OrgState org)
        {
            var mode = org.Seed.AliasMode ?? "off";
            var version = AliasVersion();
            var since = call.Query["since"];
            if (since != null && !int.TryParse(since, out _)) return Error(400, "since must be a whole number");
            var unchanged = since != null && version != null && int.Parse(since) == version;
            var entries = mode == "off" || unchanged
                ? new JArray()
                : new JArray(_state.Aliases.Published().Select(entry => new JObject
                {
                    ["supplierKey"] = entry.Supplier,
                    ["aliasKey"] = entry.Alias,
                    ["targetName"] = entry.Target,
                    ["ready"] = entry.Ready,
                }));
            return Json(200, new JObject
            {
                ["mode"] = mode,
                ["version"] = version,
                ["unchanged"] = unchanged,
                ["truncated"] = false,
                ["entries"] = entries,
            });
        }

        private Reply MatchFeedback(Call call, OrgState org)
        {
            var body = ParseObject(call.Body);
            var problem = body == null ? "the body is not a JSON object" : FeedbackProblem(body);
            if (problem != null) return Error(400, problem);
            var lines = ((JArray)body["lines"]).Cast<JObject>().ToList();
            if (lines.Count > 500) return Error(413, "more than 500 lines in one payload");

            org.Feedback.Add(body);
            var supplierKey = (string)body["supplierKey"];
            var invoiceId = Guid.Parse((string)body["invoiceId"]).ToString("N");
            _state.Aliases.Learn(lines
                .Where(line => line["chosen"] is JObject chosen && !string.IsNullOrWhiteSpace((string)chosen["name"])
                               && !string.IsNullOrWhiteSpace((string)line["printedName"]))
                .Select(line => (invoiceId + "|" + (int)line["lineNo"], supplierKey, AliasBook.KeyOf((string)line["printedName"]), ((string)line["chosen"]["name"]).Trim())));
            return Json(200, new JObject { ["accepted"] = lines.Count, ["dictionaryVersion"] = AliasVersion() });
        }

        private static string FeedbackProblem(JObject body)
        {
            if (!IsInt(body["schemaVersion"]) || (int)body["schemaVersion"] != 1) return "schemaVersion must be 1";
            if (!IsGuid(body["invoiceId"])) return "invoiceId must be a GUID";
            if (!IsString(body["supplierKey"])) return "supplierKey is required";
            if (!(body["session"] is JObject)) return "session is required";
            if (!(body["lines"] is JArray lines)) return "lines must be an array";
            foreach (var token in lines)
            {
                if (!(token is JObject line) || !IsInt(line["lineNo"]) || !IsString(line["printedName"]))
                    return "each line needs lineNo and printedName";
                if (!IsString(line["decision"]) || !Decisions.Contains((string)line["decision"]))
                    return $"line {line["lineNo"]}: unknown decision";
                if (!IsAbsent(line["chosen"]) && !(line["chosen"] is JObject chosen && IsGuid(chosen["productId"])))
                    return $"line {line["lineNo"]}: chosen needs a productId";
                if (line["suggestions"] is JArray suggestions && suggestions.Count > 3)
                    return $"line {line["lineNo"]}: at most 3 suggestions";
            }
            return null;
        }

        // ---- reconciliation ----

        private static Reply Reconciliation(Call call, OrgState org)
        {
            if (call.Body.Length > 300 * 1024) return Error(413, "the batch is larger than 300 KiB");
            var body = ParseObject(call.Body);
            if (body == null) return Error(400, "the body is not a JSON object");
            if (!IsInt(body["schemaVersion"]) || (int)body["schemaVersion"] != 1) return Error(400, "schemaVersion must be 1");
            if (!(body["reports"] is JArray reports) || reports.Count == 0) return Error(400, "reports must be a non-empty array");
            if (reports.Count > 100) return Error(413, "more than 100 reports in one batch");
            foreach (var token in reports)
            {
                var problem = ReconciliationProblem(token as JObject);
                if (problem != null) return Error(400, problem);
            }
            foreach (var report in reports.Cast<JObject>())
                org.Reconciliations[$"{Guid.Parse((string)report["invoiceId"]):D}|{(int)report["checkpoint"]}"] = report;
            return Json(200, new JObject { ["stored"] = reports.Count });
        }

        private static string ReconciliationProblem(JObject report)
        {
            if (report == null || !IsGuid(report["invoiceId"])) return "each report needs an invoiceId GUID";
            if (!IsInt(report["checkpoint"]) || (int)report["checkpoint"] is not (1 or 2)) return "checkpoint must be 1 or 2";
            if (!IsString(report["state"]) || (string)report["state"] is not ("checked" or "deleted")) return "state must be checked or deleted";
            if (!IsInt(report["linesChecked"]) || (int)report["linesChecked"] is < 0 or > 5000) return "linesChecked must be 0 to 5000";
            if (!IsDate(report["checkedAt"])) return "checkedAt must be a date";
            if (!(report["changes"] is JArray changes) || changes.Count > 500) return "changes must be an array of at most 500";
            if (changes.Any(change => !(change is JObject c && IsInt(c["lineNo"]) && IsGuid(c["productId"]))))
                return "each change needs lineNo and productId";
            if (!(report["unmatchedLines"] is JArray unmatched) || unmatched.Count > 5000 || unmatched.Any(line => !IsInt(line)))
                return "unmatchedLines must be at most 5000 line numbers";
            return null;
        }

        // ---- workstation environment ----

        private static Reply Environment(Call call, OrgState org)
        {
            var body = ParseObject(call.Body);
            if (body == null) return Error(400, "the body is not a JSON object");
            var wrong = IntFields.FirstOrDefault(field => !IsAbsent(body[field]) && !IsInt(body[field]))
                        ?? BoolFields.FirstOrDefault(field => !IsAbsent(body[field]) && body[field].Type != JTokenType.Boolean)
                        ?? TextFields.FirstOrDefault(field => !IsAbsent(body[field]) && !IsString(body[field]));
            if (wrong != null) return Error(400, $"{wrong} has the wrong type");
            if (!IsAbsent(body["tlsProtocols"]) && !(body["tlsProtocols"] is JArray protocols && protocols.All(IsString)))
                return Error(400, "tlsProtocols must be a list of names");
            if (!IsAbsent(body["catalog"]) && !(body["catalog"] is JObject catalog && IsInt(catalog["products"])
                                                 && (IsAbsent(catalog["byType"]) || catalog["byType"] is JObject byType
                                                     && byType.Properties().All(pair => IsInt(pair.Value)))))
                return Error(400, "catalog must give products and, per type, whole numbers");
            org.Environment = body;
            return NoContent();
        }

        // ---- organisation memory ----

        private static Reply PushMemory(Call call, OrgState org)
        {
            var body = ParseObject(call.Body);
            if (body == null) return Error(400, "the body is not a JSON object");
            if (!IsString(body["companyId"])) return Error(400, "companyId is required (empty for the legacy scope)");
            if (!IsString(body["mode"]) || (string)body["mode"] is not ("seed" or "update")) return Error(400, "mode must be seed or update");
            if (!(body["entries"] is JArray entries)) return Error(400, "entries must be an array");
            if (entries.Count > 2000) return Error(413, "more than 2000 entries in one push");
            if (entries.Any(entry => !(entry is JObject e && IsFilled(e["kind"]) && IsFilled(e["key"])
                                      && (IsAbsent(e["value"]) || IsString(e["value"])))))
                return Error(400, "each entry needs a kind, a key and a text value");

            var memory = org.MemoryOf((string)body["companyId"]);
            var changed = 0;
            foreach (var entry in entries.Cast<JObject>())
            {
                var kind = (string)entry["kind"];
                var key = (string)entry["key"];
                var value = (string)entry["value"];
                if (memory.Rows.TryGetValue(kind + "\n" + key, out var row) && row.Value == value) continue;
                memory.Rows[kind + "\n" + key] = new MemoryRow { Kind = kind, Key = key, Value = value, Sequence = ++memory.LastSequence };
                changed++;
            }
            return Json(200, new JObject { ["changed"] = changed, ["next"] = memory.LastSequence });
        }

        private static Reply PullMemory(Call call, OrgState org)
        {
            long after = 0;
            var limit = 500;
            if (call.Query["after"] != null && (!long.TryParse(call.Query["after"], out after) || after < 0))
                return Error(400, "after must be a sequence number");
            if (call.Query["limit"] != null && (!int.TryParse(call.Query["limit"], out limit) || limit < 1 || limit > 2000))
                return Error(400, "limit must be 1 to 2000");

            var rows = org.MemoryOf(call.Query["companyId"] ?? "").Rows.Values
                .Where(row => row.Sequence > after).OrderBy(row => row.Sequence).ToList();
            var page = rows.Take(limit).ToList();
            return Json(200, new JObject
            {
                ["entries"] = new JArray(page.Select(row => new JObject { ["kind"] = row.Kind, ["key"] = row.Key, ["value"] = row.Value })),
                ["next"] = page.Count == 0 ? after : page[page.Count - 1].Sequence,
                ["more"] = rows.Count > page.Count,
            });
        }

        // ---- problem reports and replies ----

        private Reply CreateReport(Call call, OrgState org)
        {
            if (call.Body.Length > 4 * 1024 * 1024) return Error(413, "the report is larger than 4 MiB");
            var body = ParseObject(call.Body);
            if (body == null) return Error(400, "the body is not a JSON object");
            var comment = IsString(body["comment"]) ? ((string)body["comment"]).Trim() : "";
            if (comment.Length is < 1 or > 2000) return Error(400, "the comment must be 1 to 2000 characters");
            if (!IsString(body["origin"]) || (string)body["origin"] is not ("error" or "button"))
                return Error(400, "origin must be error or button");
            if (!IsAbsent(body["screenshot"]))
            {
                byte[] screenshot;
                try
                {
                    screenshot = Convert.FromBase64String((string)body["screenshot"] ?? "");
                }
                catch (FormatException)
                {
                    return Error(400, "the screenshot is not base64");
                }
                if (screenshot.Length > 1024 * 1024) return Error(413, "the screenshot is larger than 1 MiB");
            }

            var report = new ReportRecord
            {
                Id = Guid.NewGuid().ToString("N"),
                OrganizationId = org.Id,
                Comment = comment,
                Payload = body,
                ReceivedAt = DateTimeOffset.UtcNow,
            };
            _state.Reports[report.Id] = report;
            return Json(201, new JObject { ["id"] = report.Id });
        }

        private ReportRecord ReportOf(OrgState org, string id) =>
            _state.Reports.TryGetValue(id, out var report) && report.OrganizationId == org.Id ? report : null;

        private Reply GetReply(OrgState org, string id)
        {
            var report = ReportOf(org, id);
            if (report == null) return Error(404, "no such problem report");
            if (string.IsNullOrWhiteSpace(report.Reply) || report.RepliedAt == null) return Error(404, "no reply yet");
            return Json(200, new JObject
            {
                ["id"] = report.Id,
                ["comment"] = report.Comment,
                ["reply"] = report.Reply,
                ["repliedAt"] = report.RepliedAt.Value,
            });
        }

        private Reply MarkReplySeen(Call call, OrgState org, string id)
        {
            var report = ReportOf(org, id);
            if (report == null || string.IsNullOrWhiteSpace(report.Reply) || report.RepliedAt == null)
                return Error(404, "no reply to this report");
            var body = ParseObject(call.Body);
            if (body == null || !IsDate(body["repliedAt"])) return Error(400, "repliedAt must be a date");
            var repliedAt = DateTimeOffset.Parse((string)body["repliedAt"], CultureInfo.InvariantCulture);
            if (Math.Abs((repliedAt - report.RepliedAt.Value).TotalMilliseconds) >= 1)
                return Error(409, "the reply has changed since");
            report.SeenRepliedAt = report.RepliedAt;
            return NoContent();
        }

        // ---- surveys ----

        private SeedSurvey SurveyOf(OrgState org, string id) =>
            _state.Seed.Surveys.FirstOrDefault(survey => survey.Id == id && Offered(survey, org));

        private Reply GetSurvey(OrgState org, string id)
        {
            var survey = SurveyOf(org, id);
            if (survey == null) return Error(404, "no such survey");
            if (survey.Retired) return Error(404, "this survey has ended");
            return Json(200, new JObject
            {
                ["id"] = survey.Id,
                ["title"] = survey.Title,
                ["intro"] = survey.Intro,
                ["maxShows"] = survey.MaxShows,
                ["questions"] = new JArray(survey.Questions.Select(question => new JObject
                {
                    ["id"] = question.Id,
                    ["kind"] = question.Kind,
                    ["prompt"] = question.Prompt,
                    ["required"] = question.Required,
                    ["multiple"] = question.Multiple,
                    ["allowComment"] = question.AllowComment,
                    ["allowContact"] = question.AllowContact,
                    ["choices"] = new JArray(question.Choices),
                })),
            });
        }

        private Reply AnswerSurvey(Call call, OrgState org, string id)
        {
            var survey = SurveyOf(org, id);
            if (survey == null) return Error(404, "no such survey");
            if (survey.Retired) return Error(404, "this survey has ended");
            var body = ParseObject(call.Body);
            var problem = AnswersProblem(survey, body);
            if (problem != null) return Error(400, problem);
            org.SurveyResponses[survey.Id] = body;
            return NoContent();
        }

        private static string AnswersProblem(SeedSurvey survey, JObject body)
        {
            if (!(body?["answers"] is JArray answers) || answers.Count == 0) return "answers must be a non-empty array";
            var answered = new HashSet<string>();
            foreach (var token in answers)
            {
                if (!(token is JObject answer) || !IsString(answer["questionId"])) return "each answer needs a questionId";
                var questionId = (string)answer["questionId"];
                var question = survey.Questions.FirstOrDefault(known => known.Id == questionId);
                if (question == null) return $"question {questionId} is not in this survey";
                if (!answered.Add(questionId)) return $"question {questionId} is answered twice";
                var problem = AnswerProblem(question, answer);
                if (problem != null) return $"question {questionId}: {problem}";
            }
            var missing = survey.Questions.FirstOrDefault(question => question.Required && !answered.Contains(question.Id));
            return missing == null ? null : $"question {missing.Id} needs an answer";
        }

        private static string AnswerProblem(SeedQuestion question, JObject answer)
        {
            var score = answer["score"];
            var choices = answer["choices"];
            var text = answer["text"];
            if (!IsAbsent(text) && !IsString(text)) return "text must be a string";
            var length = IsAbsent(text) ? 0 : ((string)text).Trim().Length;
            if (length > 2000) return "the text is longer than 2000 characters";
            if (!IsAbsent(answer["contact"]) && (!question.AllowContact || answer["contact"].Type != JTokenType.Boolean))
                return "no contact request is asked for";
            switch (question.Kind)
            {
                case "nps":
                case "csat":
                    var (min, max) = question.Kind == "nps" ? (0, 10) : (1, 5);
                    if (!IsInt(score) || (int)score < min || (int)score > max) return $"the score must be {min} to {max}";
                    if (!IsAbsent(choices)) return "choices do not belong to a rating";
                    return length > 0 && !question.AllowComment ? "no comment is asked for" : null;
                case "choice":
                    if (!IsAbsent(score)) return "a score does not belong to a choice";
                    if (!(choices is JArray picked) || picked.Count == 0
                        || picked.Any(index => !IsInt(index) || (int)index < 0 || (int)index >= question.Choices.Count))
                        return "choices must be indices of the offered choices";
                    if (picked.Select(index => (int)index).Distinct().Count() != picked.Count) return "a choice is picked twice";
                    if (picked.Count > 1 && !question.Multiple) return "only one choice may be picked";
                    return length > 0 && !question.AllowComment ? "no comment is asked for" : null;
                case "text":
                    if (!IsAbsent(score) || !IsAbsent(choices)) return "only text belongs to a text question";
                    return length == 0 ? "the text is empty" : null;
                default:
                    return "this kind of question cannot be answered";
            }
        }

        // ---- JSON checks ----

        private static bool IsAbsent(JToken token) => token == null || token.Type == JTokenType.Null;

        private static bool IsInt(JToken token) => token?.Type == JTokenType.Integer;

        private static bool IsString(JToken token) => token?.Type == JTokenType.String;

        private static bool IsFilled(JToken token) => IsString(token) && ((string)token).Trim().Length > 0;

        private static bool IsGuid(JToken token) => IsString(token) && Guid.TryParse((string)token, out _);

        private static bool IsDate(JToken token) =>
            IsString(token) && DateTimeOffset.TryParse((string)token, CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
    }
}
