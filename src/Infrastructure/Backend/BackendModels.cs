using System;
using System.Collections.Generic;
using InvoiceAI.Application.OrgMemory;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace InvoiceAI.Infrastructure.Backend
{
    public sealed class LatestPluginRelease
    {
        public string Version;
        public string Changelog;
        public string Sha256;
        public string SignatureBase64;
        public string DownloadUrl;
    }

    /// <summary>
    /// RemainingTodayUsd and the tariff remaining figures are nullable, so a caller must handle the
    /// case where no remaining amount is given.
    /// </summary>
    public sealed class OcrBudgetStatus
    {
        public double DailyBudgetUsd;
        public double ReservationUsd;
        public bool Unlimited;
        public string UsageDate;
        public double SpentTodayUsd;
        public double ReservedTodayUsd;
        public double? RemainingTodayUsd;

        /// <summary>
        /// Present on any server new enough to know about tariffs. <c>null</c> from a server that
        /// predates them, so a caller must survive the block simply not being there.
        /// </summary>
        public OcrTariffStatus Tariff;

        /// <summary>
        /// Offered when a capped subscriber is running out. <c>null</c> whenever no better package
        /// exists or the low-balance warning has been switched off.
        /// </summary>
        public TariffUpgradeRecommendation Upgrade;
    }

    /// <summary>
    /// "You are running low" — and the package that would fix it.
    ///
    /// <para>
    /// Deliberately carries a <em>plan name</em> and a <em>price</em> rather than an upsell URL.
    /// <c>backend.public_base_url</c> is configured away from the server that composes the backoffice's
    /// activation envelopes, so a link built here would quietly point nowhere; the <c>/renew</c> flow the
    /// envelope does work through is the single channel, and the panel composes the package's own renew
    /// URL with the activation fields already in hand. Only a URL carries placeholders to substitute, so
    /// only a URL needed the base that is not there.
    /// </para>
    /// </summary>
    public sealed class TariffUpgradeRecommendation
    {
        public string PackageName;
        public double MonthlyUnits;
        public double PriceUah;
        public UpgradeReason Reason;
    }

    public sealed class OcrTariffStatus
    {
        public bool Enabled;
        public double CostPerUnitUsd;
        public OcrDailyTariffStatus Daily;
        public OcrMonthlyTariffStatus Monthly;
    }

    public sealed class OcrDailyTariffStatus
    {
        /// <summary>
        /// Both window timestamps are nullable, for a window that has no start or reset time.
        /// </summary>
        public int WindowHours;
        public DateTimeOffset? WindowStartedAt;
        public DateTimeOffset? WindowResetsAt;
        public double AllowanceUnits;
        public double SpentUnits;
        public double ReservedUnits;
        public double? RemainingUnits;
    }

    public sealed class OcrMonthlyTariffStatus
    {
        /// <summary>
        /// PaidUntil and PeriodStartedAt are not nullable. If either is missing from the reply, it
        /// deserializes to default(DateTimeOffset) rather than failing.
        /// </summary>
        public DateTimeOffset PaidUntil;
        public DateTimeOffset PeriodStartedAt;
        public double AllowanceUnits;
        public double TopupUnits;
        public double SpentUnits;
        public double ReservedUnits;
        public double? RemainingUnits;
        public bool Expired;
    }

    public sealed class OcrJobResult
    {
        public string Id;
        public string Status;
        public string Provider;
        public string Model;
        public JObject Result;
        public double? CostUsdMin;
        public double? CostUsdMax;
        public string ErrorCode;
        public string ErrorMessage;
        public DateTime CreatedAt;
        public DateTime? CompletedAt;

        /// <summary>
        /// Only these two exact, case-sensitive strings count as terminal. A null, misspelled or
        /// new status reads as still running.
        /// </summary>
        public bool IsTerminal
        {
            get { return Status == "succeeded" || Status == "failed"; }
        }
    }

    internal sealed class OrgMemoryEntryPayload
    {
        [JsonProperty("kind")]
        public string Kind { get; set; }

        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }

    internal sealed class OrgMemoryPushPayload
    {
        [JsonProperty("companyId")]
        public string CompanyId { get; set; }

        [JsonProperty("mode")]
        public string Mode { get; set; }

        /// <summary>
        /// Starts as an empty list, so a push built without entries serializes "entries": [] and
        /// never null.
        /// </summary>
        [JsonProperty("entries")]
        public List<OrgMemoryEntryPayload> Entries { get; set; } = new List<OrgMemoryEntryPayload>();
    }

    internal sealed class OrgMemoryPagePayload
    {
        /// <summary>
        /// Has no initializer, so this is null when the server omits the field.
        /// </summary>
        [JsonProperty("entries")]
        public List<OrgMemoryEntryPayload> Entries { get; set; }

        [JsonProperty("next")]
        public long Next { get; set; }

        [JsonProperty("more")]
        public bool More { get; set; }
    }

    /// <summary>
    /// How one memory transfer ended, told apart from what it brought — because "the partner contributes
    /// nothing" and "this server does not offer it" are very different states and must never read the
    /// same. <c>NotOffered</c> is the 404 every pre-6.22 server gives: a considered answer, remembered so
    /// the workstation settles on local matching once rather than re-asking on every sync.
    /// </summary>
    public sealed class MemoryTransfer
    {
        private MemoryTransfer(bool succeeded, bool notOffered, TimeSpan? retryAfter, string detail)
        {
            Succeeded = succeeded;
            NotOffered = notOffered;
            RetryAfter = retryAfter;
            // Detail is normalised to an empty string, so callers never need a null check on it.
            Detail = detail ?? "";
        }

        public bool Succeeded { get; }

        public bool NotOffered { get; }

        public TimeSpan? RetryAfter { get; }

        public string Detail { get; }

        public static MemoryTransfer Ok() => new MemoryTransfer(true, false, null, null);

        public static MemoryTransfer RetryLater(string detail, TimeSpan? retryAfter = null)
            => new MemoryTransfer(false, false, retryAfter, detail);

        /// <summary>
        /// The factories never set Succeeded and NotOffered together. A not-offered result is also
        /// a failed one.
        /// </summary>
        public static MemoryTransfer NotOfferedByServer(string detail, TimeSpan? retryAfter = null)
            => new MemoryTransfer(false, true, retryAfter, detail);
    }

    public sealed class MemoryPage
    {
        private MemoryPage(
            MemoryTransfer transfer,
            IReadOnlyList<MemoryEntry> entries,
            long next,
            bool more)
        {
            Transfer = transfer;
            Entries = entries;
            Next = next;
            More = more;
        }

        public MemoryTransfer Transfer { get; }

        public IReadOnlyList<MemoryEntry> Entries { get; }

        public long Next { get; }

        public bool More { get; }

        public static MemoryPage Of(IReadOnlyList<MemoryEntry> entries, long next, bool more)
            => new MemoryPage(MemoryTransfer.Ok(), entries, next, more);

        /// <summary>
        /// A failed page has no entries, Next 0 and More false, so a loop that stops on More ends
        /// at once. Only Transfer tells a failure apart from an empty page.
        /// </summary>
        public static MemoryPage Failed(MemoryTransfer transfer)
            => new MemoryPage(transfer, Array.Empty<MemoryEntry>(), 0, false);
    }
}
