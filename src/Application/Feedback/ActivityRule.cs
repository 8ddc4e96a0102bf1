using System;

namespace InvoiceAI.Application.Feedback
{
    /// <summary>
    /// What the operator had really been doing by the time he pressed «Сохранить».
    /// </summary>
    /// <remarks>
    /// Minutes away from the dialog are not the operator's work and are not counted.
    /// </remarks>
    public static class ActivityRule
    {
        /// <summary>No interaction in this long means the operator has walked away.</summary>
        public static readonly TimeSpan IdleLimit = TimeSpan.FromSeconds(60);

        /// <summary>
        /// The most one counted slice may run.
        /// </summary>
        public static readonly TimeSpan LongestSlice = TimeSpan.FromSeconds(15);

        /// <summary>How much of an elapsed stretch to count.</summary>
        public static TimeSpan Counted(TimeSpan elapsed, TimeSpan idleFor, bool inForeground)
        {
            // Nothing counts while the dialog is in the background, for a zero or negative
            // stretch, or once idle time reaches the limit; exactly 60 seconds idle already counts
            // as away.
            if (!inForeground || elapsed <= TimeSpan.Zero || idleFor >= IdleLimit)
            {
                return TimeSpan.Zero;
            }
            // A long slice is capped rather than dropped: 40 s since the last interaction counts
            // 15 s, while 8 s counts in full.
            return elapsed <= LongestSlice ? elapsed : LongestSlice;
        }
    }
}
