/*
 * Turns a licence decision and an OCR budget snapshot into at most two notices, one on payment and
 * one on quota, sorted by severity. Each Id embeds the urgency, deadline or period it describes,
 * so a new deadline or period yields an Id that NoticeAnnouncer has not yet seen. The quota step
 * looks at the daily window only when the monthly check adds nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InvoiceAI.Infrastructure.Backend;
using InvoiceAI.Infrastructure.Licensing;
using InvoiceAI.Localization;

namespace InvoiceAI.Application.Notices
{
    // Собирает уведомления плагина: срок оплаты лицензии и расход квоты на распознавание.
    internal static class PluginNoticeBuilder
    {
        public static IReadOnlyList<PluginNotice> Build(LicenseDecision license, OcrBudgetStatus budget, DateTimeOffset now)
        {
            var notices = new List<PluginNotice>();
            AddPaymentNotice(notices, license, now);
            AddQuotaNotice(notices, budget, now);
            // Sorts by the enum's underlying value, highest first; the sort is stable, so equal
            // severities keep the payment-before-quota order.
            return notices.OrderByDescending(notice => notice.Severity).ToList();
        }

        private static void AddPaymentNotice(List<PluginNotice> notices, LicenseDecision license, DateTimeOffset now)
        {
            PaymentUrgency urgency = LicenseAccessPolicy.Urgency(license, now);
            if (urgency == PaymentUrgency.None) return;

            // Only an expiry within a week is a warning; every other urgency except None is
            // critical.
            NoticeSeverity severity = urgency == PaymentUrgency.ExpiresWithinWeek
                ? NoticeSeverity.Warning
                : NoticeSeverity.Critical;

            // Grace urgency is keyed by the grace end date and the others by the paid-until date;
            // a null deadline formats as empty.
            DateTimeOffset? deadline = urgency == PaymentUrgency.GracePeriod ? license.GraceUntil : license.PaidUntil;
            string id = $"payment:{urgency}:{deadline:yyyyMMdd}";
            notices.Add(new PluginNotice(id, severity, LicenseAccessPolicy.Notice(license, now)));
        }

        private static void AddQuotaNotice(List<PluginNotice> notices, OcrBudgetStatus budget, DateTimeOffset now)
        {
            var tariff = budget?.Tariff;
            // No budget or no tariff means no quota notice.
            if (tariff == null) return;

            OcrMonthlyTariffStatus monthly = tariff.Monthly;
            // An expired monthly period or an unknown remainder goes straight to the daily check.
            if (monthly != null && !monthly.Expired && monthly.RemainingUnits.HasValue)
            {
                double allowance = monthly.AllowanceUnits + monthly.TopupUnits;
                double remaining = monthly.RemainingUnits.Value;
                string periodKey = monthly.PeriodStartedAt.ToString("yyyyMMdd");

                // An exhausted monthly quota is critical and returns early, so no daily notice is
                // added on top.
                if (remaining <= 0)
                {
                    notices.Add(new PluginNotice(
                        "quota-exhausted:" + periodKey,
                        NoticeSeverity.Critical,
                        WithUpgrade(Strings.Get("Notice_QuotaExhausted"), budget.Upgrade)));
                    return;
                }

                // The line counts as low when at most 20% remains: 150 left of 1000 is 0.15, so it
                // warns. The allowance > 0 test avoids dividing by zero.
                if (allowance > 0 && remaining / allowance <= 0.20)
                {
                    notices.Add(new PluginNotice(
                        "quota-low:" + periodKey,
                        NoticeSeverity.Warning,
                        WithUpgrade(Strings.Format("Notice_QuotaLow", remaining, allowance), budget.Upgrade)));
                    return;
                }
            }

            // Daily exhaustion is reported only while the reset time is still after now; the Id is
            // keyed by the window start to the minute, or left empty without one.
            OcrDailyTariffStatus daily = tariff.Daily;
            if (daily != null && daily.RemainingUnits.HasValue && daily.RemainingUnits.Value <= 0
                && daily.WindowResetsAt.HasValue && daily.WindowResetsAt.Value > now)
            {
                string windowKey = daily.WindowStartedAt.HasValue ? daily.WindowStartedAt.Value.ToString("yyyyMMddHHmm") : "";
                notices.Add(new PluginNotice(
                    "quota-daily:" + windowKey,
                    NoticeSeverity.Warning,
                    Strings.Format("Notice_QuotaDailyExhausted", daily.WindowResetsAt.Value.LocalDateTime)));
            }
        }

        /// <summary>
        /// Returns null when there is no upgrade, so WithUpgrade leaves the text unchanged.
        /// </summary>
        public static string UpgradeSentence(TariffUpgradeRecommendation upgrade)
        {
            return upgrade != null
                ? Strings.Format("Notice_UpgradeRecommendation", upgrade.PackageName, upgrade.MonthlyUnits, upgrade.PriceUah)
                : null;
        }

        private static string WithUpgrade(string text, TariffUpgradeRecommendation upgrade)
        {
            string sentence = UpgradeSentence(upgrade);
            return sentence != null ? text + " " + sentence : text;
        }
    }
}
