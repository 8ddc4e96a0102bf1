using System;
using System.Collections.Generic;
using System.Linq;
using InvoiceAI.Infrastructure.Backend;
using InvoiceAI.Infrastructure.Licensing;
using InvoiceAI.Localization;

namespace InvoiceAI.Application.Notices
{
    public enum NoticeSeverity
    {
        Warning,
        Critical
    }

    /// <summary>
    /// One thing the person has to learn about the plugin's own state — their
    /// paid period, their OCR quota.
    /// </summary>
    internal sealed class PluginNotice
    {
        public string Id { get; }
        public NoticeSeverity Severity { get; }
        public string Text { get; }

        public PluginNotice(string id, NoticeSeverity severity, string text)
        {
            Id = id;
            Severity = severity;
            Text = text;
        }
    }

    internal static class PluginNoticeBuilder
    {
        public static IReadOnlyList<PluginNotice> Build(LicenseDecision license, OcrBudgetStatus budget, DateTimeOffset now)
        {
            var notices = new List<PluginNotice>();
            AddPaymentNotice(notices, license, now);
            AddQuotaNotice(notices, budget, now);
            // Critical sorts above Warning. The ordering is stable, so at the same severity the
            // payment notice stays before the quota one.
            return notices.OrderByDescending(notice => notice.Severity).ToList();
        }

        static void AddPaymentNotice(List<PluginNotice> notices, LicenseDecision license, DateTimeOffset now)
        {
            var urgency = LicenseAccessPolicy.Urgency(license, now);
            if (urgency == PaymentUrgency.None)
                return;

            // Any urgency other than the last week, the grace period among them, is critical.
            var severity = urgency == PaymentUrgency.ExpiresWithinWeek
                ? NoticeSeverity.Warning
                : NoticeSeverity.Critical;
            // In the grace period the end to warn about is GraceUntil, otherwise PaidUntil.
            var ends = urgency == PaymentUrgency.GracePeriod ? license.GraceUntil : license.PaidUntil;

            // The end of the paid or grace period is part of the id: a renewal
            // moves it, so the notice is shown again only when there is a new
            // end to warn about.
            var id = string.Format("payment:{0}:{1:yyyyMMdd}", urgency, ends);
            notices.Add(new PluginNotice(id, severity, LicenseAccessPolicy.Notice(license, now)));
        }

        static void AddQuotaNotice(List<PluginNotice> notices, OcrBudgetStatus budget, DateTimeOffset now)
        {
            var tariff = budget?.Tariff;
            if (tariff == null)
                return;

            var monthly = tariff.Monthly;
            if (monthly != null && !monthly.Expired && monthly.RemainingUnits.HasValue)
            {
                // Top-ups count toward what was granted.
                double granted = monthly.AllowanceUnits + monthly.TopupUnits;
                double remaining = monthly.RemainingUnits.Value;

                // Keyed on the period, not on the remaining meter: a fresh
                // period gives a new id, so the buyer is warned again next
                // month instead of never.
                var period = monthly.PeriodStartedAt.ToString("yyyyMMdd");

                // An exhausted quota returns here, so neither the low nor the daily notice is
                // added with it.
                if (remaining <= 0)
                {
                    notices.Add(new PluginNotice(
                        "quota-exhausted:" + period,
                        NoticeSeverity.Critical,
                        WithUpgrade(Strings.Get("Notice_QuotaExhausted"), budget.Upgrade)));
                    return;
                }

                // The quota is low at 20% or less: 40 of 200 left is 0.2. With nothing granted the
                // ratio is not computed.
                if (granted > 0 && remaining / granted <= 0.2)
                {
                    notices.Add(new PluginNotice(
                        "quota-low:" + period,
                        NoticeSeverity.Warning,
                        WithUpgrade(Strings.Format("Notice_QuotaLow", remaining, granted), budget.Upgrade)));
                    return;
                }
            }

            // The daily check is reached only when the monthly quota produced no notice: it is
            // missing, expired, unmetered or above 20%.
            var daily = tariff.Daily;
            // A window whose reset time has passed is stale and raises no notice.
            if (daily != null && daily.RemainingUnits.HasValue && daily.RemainingUnits.Value <= 0 &&
                daily.WindowResetsAt.HasValue && daily.WindowResetsAt.Value > now)
            {
                // The daily window's start is in the id, not its reset time: the
                // start stays the same across every reading of one window and
                // changes only when a new window begins.
                var window = daily.WindowStartedAt.HasValue
                    ? daily.WindowStartedAt.Value.ToString("yyyyMMddHHmm")
                    : string.Empty;
                // Without a window start the id is constant, so this announcer shows it only once.
                notices.Add(new PluginNotice(
                    "quota-daily:" + window,
                    NoticeSeverity.Warning,
                    Strings.Format("Notice_QuotaDailyExhausted", daily.WindowResetsAt.Value.LocalDateTime)));
            }
        }

        public static string UpgradeSentence(TariffUpgradeRecommendation upgrade)
        {
            return upgrade == null
                ? null
                : Strings.Format("Notice_UpgradeRecommendation", upgrade.PackageName, upgrade.MonthlyUnits, upgrade.PriceUah);
        }

        static string WithUpgrade(string text, TariffUpgradeRecommendation upgrade)
        {
            var sentence = UpgradeSentence(upgrade);
            // Without a recommendation the text stays as it is.
            return sentence == null ? text : text + " " + sentence;
        }
    }
}
