using System;

namespace InvoiceAI.Application.Reconciliation
{
    /// <summary>
    /// When a ledgered document is checked, and for how long it is worth asking
    /// at all.
    /// </summary>
    public static class CheckpointPlan
    {
        public const int First = 1;
        public const int Second = 2;

        public static readonly TimeSpan FirstAfter = TimeSpan.FromHours(24);
        public static readonly TimeSpan SecondAfter = TimeSpan.FromDays(7);
        public static readonly TimeSpan GiveUpAfter = TimeSpan.FromDays(21);

        /// <summary>The checkpoint overdue on an entry; null when none is due.</summary>
        public static int? Due(LedgerEntry entry, DateTime nowUtc)
        {
            var age = nowUtc - entry.SavedAtUtc;
            // The second checkpoint is tested first, so an entry 8 days old with none done goes
            // straight to Second.
            if (age >= SecondAfter && entry.CheckpointsDone < 2) return Second;
            if (age >= FirstAfter && entry.CheckpointsDone < 1) return First;
            return null;
        }

        public static bool IsFinished(LedgerEntry entry, DateTime nowUtc)
        {
            // The give-up test is strict: an entry exactly 21 days old is not finished yet.
            return entry.CheckpointsDone >= 2 || nowUtc - entry.SavedAtUtc > GiveUpAfter;
        }
    }
}
