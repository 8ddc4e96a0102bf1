// Stands in for the plug-in maker's backend: the seed that defines its organisations, activation codes, surveys and reports.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace InvoiceAI.Stubs.Backend
{
    /// <summary>What the server knows at start. Without a seed it knows no organisation, so every key is refused.</summary>
    public sealed class BackendSeed
    {
        public List<SeedOrganization> Organizations { get; set; } = new List<SeedOrganization>();
        public List<SeedActivationCode> ActivationCodes { get; set; } = new List<SeedActivationCode>();
        public List<SeedSurvey> Surveys { get; set; } = new List<SeedSurvey>();
        public List<SeedReport> Reports { get; set; } = new List<SeedReport>();

        /// <summary>Folder holding staged release zips (<c>name-1.2.3.zip</c>, changelog in <c>name-1.2.3.txt</c>).</summary>
        public string ReleasesDir { get; set; }

        public static BackendSeed FromJson(string json) =>
            JsonConvert.DeserializeObject<BackendSeed>(json) ?? new BackendSeed();

        /// <summary>A relative <see cref="ReleasesDir"/> is taken from the seed file's folder.</summary>
        public static BackendSeed Load(string path)
        {
            var seed = FromJson(File.ReadAllText(path));
            if (!string.IsNullOrEmpty(seed.ReleasesDir) && !Path.IsPathRooted(seed.ReleasesDir))
                seed.ReleasesDir = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), seed.ReleasesDir);
            return seed;
        }
    }

    public sealed class SeedOrganization
    {
        public string Id { get; set; }
        public string ApiKey { get; set; }
        public string Name { get; set; }

        /// <summary>Why the licence check refuses this organisation (code, message, payment).</summary>
        public string DeniedCode { get; set; }
        public string DeniedMessage { get; set; }
        public bool PaymentRequired { get; set; }

        public bool? MatchFeedbackEnabled { get; set; }

        /// <summary>off, shadow or suggest; null leaves the alias dictionary unannounced and answers "off".</summary>
        public string AliasMode { get; set; }

        /// <summary>Null: unlimited.</summary>
        public decimal? DailyBudgetUsd { get; set; }

        /// <summary>What one recognised PDF page costs; a page is one tariff unit.</summary>
        public decimal CostPerPageUsd { get; set; } = 0.01m;

        public SeedTariff Tariff { get; set; }
    }

    public sealed class SeedTariff
    {
        public int WindowHours { get; set; } = 24;

        /// <summary>Pages per window; null: no daily cap.</summary>
        public decimal? DailyUnits { get; set; }

        public SeedMonthlyTariff Monthly { get; set; }

        /// <summary>Offered once 80 % of an allowance is used.</summary>
        public SeedUpgrade Upgrade { get; set; }
    }

    public sealed class SeedMonthlyTariff
    {
        public DateTimeOffset PaidUntil { get; set; }
        public decimal AllowanceUnits { get; set; }
        public decimal TopupUnits { get; set; }
    }

    public sealed class SeedUpgrade
    {
        public string PackageName { get; set; }
        public decimal MonthlyUnits { get; set; }
        public decimal PriceUah { get; set; }
    }

    public sealed class SeedActivationCode
    {
        public string Code { get; set; }

        /// <summary>used or revoked; anything else is a code that is merely not honoured here.</summary>
        public string State { get; set; }

        /// <summary>The venues the code was sold for; a request from none of them is a mismatch.</summary>
        public List<string> CrmIds { get; set; } = new List<string>();
    }

    public sealed class SeedSurvey
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Intro { get; set; }
        public int? MaxShows { get; set; }
        public bool Retired { get; set; }

        /// <summary>Organisation ids the survey is offered to; empty: all.</summary>
        public List<string> Organizations { get; set; } = new List<string>();

        public List<SeedQuestion> Questions { get; set; } = new List<SeedQuestion>();
    }

    public sealed class SeedQuestion
    {
        public string Id { get; set; }

        /// <summary>nps, csat, choice or text; served as written.</summary>
        public string Kind { get; set; }

        public string Prompt { get; set; }
        public bool Required { get; set; }
        public bool Multiple { get; set; }
        public bool AllowComment { get; set; }
        public bool AllowContact { get; set; }
        public List<string> Choices { get; set; } = new List<string>();
    }

    /// <summary>A problem report that already exists, with the reply written to it if any.</summary>
    public sealed class SeedReport
    {
        public string Id { get; set; }
        public string OrganizationId { get; set; }
        public string Comment { get; set; }
        public string Reply { get; set; }
        public DateTimeOffset? RepliedAt { get; set; }
    }
}
