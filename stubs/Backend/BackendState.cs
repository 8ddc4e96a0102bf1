// Stands in for the plug-in maker's backend: the state it keeps in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace InvoiceAI.Stubs.Backend
{
    /// <summary>Everything the server holds. Read it only through <see cref="BackendServer.Read{T}"/>.</summary>
    public sealed class BackendState
    {
        public BackendState(BackendSeed seed)
        {
            Seed = seed ?? new BackendSeed();
            Organizations = Seed.Organizations.Select(org => new OrgState(org)).ToList();
            foreach (var report in Seed.Reports)
                Reports[report.Id] = new ReportRecord
                {
                    Id = report.Id,
                    OrganizationId = report.OrganizationId,
                    Comment = report.Comment ?? "",
                    Reply = report.Reply,
                    RepliedAt = report.RepliedAt,
                    ReceivedAt = DateTimeOffset.UtcNow,
                };
        }

        public BackendSeed Seed { get; }
        public List<OrgState> Organizations { get; }
        public Dictionary<string, ReportRecord> Reports { get; } = new Dictionary<string, ReportRecord>();
        public AliasBook Aliases { get; } = new AliasBook();

        public OrgState OrgByKey(string apiKey) => string.IsNullOrEmpty(apiKey)
            ? null
            : Organizations.FirstOrDefault(org => org.Seed.ApiKey == apiKey);
    }

    public sealed class OrgState
    {
        public OrgState(SeedOrganization seed)
        {
            Seed = seed;
        }

        public SeedOrganization Seed { get; }
        public string Id => Seed.Id;
        public List<OcrJob> Jobs { get; } = new List<OcrJob>();
        public List<SupplierRecord> Suppliers { get; } = new List<SupplierRecord>();
        public JObject Environment { get; set; }
        public List<JObject> Feedback { get; } = new List<JObject>();

        /// <summary>Keyed "invoiceId|checkpoint": a report sent again replaces the first.</summary>
        public Dictionary<string, JObject> Reconciliations { get; } = new Dictionary<string, JObject>();

        /// <summary>Keyed by company id ("" is the legacy scope).</summary>
        public Dictionary<string, CompanyMemory> Memory { get; } = new Dictionary<string, CompanyMemory>();

        /// <summary>Keyed by survey id: the last answers sent.</summary>
        public Dictionary<string, JObject> SurveyResponses { get; } = new Dictionary<string, JObject>();

        public CompanyMemory MemoryOf(string companyId)
        {
            if (!Memory.TryGetValue(companyId, out var memory))
                Memory[companyId] = memory = new CompanyMemory();
            return memory;
        }
    }

    public sealed class OcrJob
    {
        public string Id { get; set; }
        public string FileName { get; set; }
        public string Status { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? CompletedAt { get; set; }
        public JObject Result { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }

        /// <summary>Recognised pages; a failed job uses none.</summary>
        public int Units { get; set; }

        public decimal CostUsd { get; set; }

        public JObject ToJson() => new JObject
        {
            ["id"] = Id,
            ["status"] = Status,
            ["provider"] = "stand-in",
            ["model"] = "pdf-text-v1",
            ["fileName"] = FileName,
            ["result"] = Result,
            ["costUsdMin"] = CostUsd,
            ["costUsdMax"] = CostUsd,
            ["errorCode"] = ErrorCode,
            ["errorMessage"] = ErrorMessage,
            ["createdAt"] = CreatedAt,
            ["completedAt"] = CompletedAt,
        };
    }

    public sealed class SupplierRecord
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string TaxpayerDigits { get; set; }
        public string Code { get; set; }
    }

    public sealed class CompanyMemory
    {
        public long LastSequence { get; set; }

        /// <summary>Keyed "kind\nkey"; each row carries the sequence of its last change.</summary>
        public Dictionary<string, MemoryRow> Rows { get; } = new Dictionary<string, MemoryRow>();
    }

    public sealed class MemoryRow
    {
        public string Kind { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public long Sequence { get; set; }
    }

    public sealed class ReportRecord
    {
        public string Id { get; set; }
        public string OrganizationId { get; set; }
        public string Comment { get; set; }
        public JObject Payload { get; set; }
        public DateTimeOffset ReceivedAt { get; set; }
        public string Reply { get; set; }
        public DateTimeOffset? RepliedAt { get; set; }

        /// <summary>The repliedAt of the reply last marked seen.</summary>
        public DateTimeOffset? SeenRepliedAt { get; set; }

        public bool HasUnseenReply => !string.IsNullOrWhiteSpace(Reply) && RepliedAt != null
                                      && SeenRepliedAt != RepliedAt;
    }

    /// <summary>
    /// The shared alias dictionary, learnt from match feedback: per supplier key and printed-name key, the
    /// product names operators chose. An alias is published for the most chosen name; it is ready once
    /// chosen on two invoices with no other name ever chosen. A line sent again counts once. The version counts
    /// changes to what is published.
    /// </summary>
    public sealed class AliasBook
    {
        private readonly Dictionary<(string Supplier, string Alias), Dictionary<string, int>> _votes =
            new Dictionary<(string, string), Dictionary<string, int>>();

        private readonly HashSet<string> _counted = new HashSet<string>();

        public int Version { get; private set; }

        /// <summary><paramref name="choices"/>' Vote names the invoice line, so a resent line is not counted twice.</summary>
        public void Learn(IEnumerable<(string Vote, string Supplier, string Alias, string Target)> choices)
        {
            var before = Published();
            foreach (var choice in choices)
            {
                if (!_counted.Add(choice.Vote)) continue;
                if (!_votes.TryGetValue((choice.Supplier, choice.Alias), out var votes))
                    _votes[(choice.Supplier, choice.Alias)] = votes = new Dictionary<string, int>();
                votes[choice.Target] = votes.TryGetValue(choice.Target, out var count) ? count + 1 : 1;
            }
            if (!before.SequenceEqual(Published()))
                Version++;
        }

        public List<(string Supplier, string Alias, string Target, bool Ready)> Published() =>
            _votes.OrderBy(pair => pair.Key.Supplier, StringComparer.Ordinal)
                .ThenBy(pair => pair.Key.Alias, StringComparer.Ordinal)
                .Select(pair =>
                {
                    var top = pair.Value.OrderByDescending(vote => vote.Value)
                        .ThenBy(vote => vote.Key, StringComparer.Ordinal).First();
                    return (pair.Key.Supplier, pair.Key.Alias, top.Key, top.Value >= 2 && pair.Value.Count == 1);
                })
                .ToList();

        /// <summary>
        /// The printed name as the plug-in's matcher keys it: lower-case runs of letters and digits joined by
        /// single spaces, a point or comma between two digits kept as a point, an apostrophe between two letters
        /// dropped ("  Шок. МОЛОЧНИЙ 2,5% " is "шок молочний 2.5").
        /// </summary>
        public static string KeyOf(string name)
        {
            var text = (name ?? "").ToLowerInvariant();
            var key = new StringBuilder();
            for (var i = 0; i < text.Length; i++)
            {
                var ch = text[i];
                bool Between(Func<char, bool> kind) => i > 0 && i + 1 < text.Length && kind(text[i - 1]) && kind(text[i + 1]);
                if (char.IsLetterOrDigit(ch)) key.Append(ch);
                else if ((ch == '.' || ch == ',') && Between(c => c >= '0' && c <= '9')) key.Append('.');
                else if (!("'\u2019\u02BC".IndexOf(ch) >= 0 && Between(char.IsLetter)) && key.Length > 0 && key[key.Length - 1] != ' ')
                    key.Append(' ');
            }
            return key.ToString().TrimEnd();
        }
    }
}
