/*
 * Data holders for the OCR budget response: an overall daily dollar budget, an optional tariff
 * split into a rolling daily window and a paid monthly package, and an optional upgrade
 * suggestion. BackendClient fills them and puts zero or false in place of missing numbers and
 * flags. Fields typed as nullable stay null when the server omits them, so null there means no
 * value was reported rather than zero.
 */
using System;
using InvoiceAI.Localization;

namespace InvoiceAI.Infrastructure.Backend
{
    public sealed class OcrBudgetStatus
    {
        public double DailyBudgetUsd;
        public double ReservationUsd;
        /// <summary>
        /// The parser sets this to true when the server omits it.
        /// </summary>
        public bool Unlimited;
        public string UsageDate;
        public double SpentTodayUsd;
        public double ReservedTodayUsd;
        public double? RemainingTodayUsd;
        public OcrTariffStatus Tariff;
        public TariffUpgradeRecommendation Upgrade;
    }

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
        /// Holds default(DateTimeOffset) rather than null when the response lacks it.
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
}
