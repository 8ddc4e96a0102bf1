using System;
using InvoiceAI.Application.Diagnostics;
using InvoiceAI.Application.Matching;

namespace InvoiceAI.Application.Feedback
{
    /// <summary>
    /// The work a session accumulated by the time it was finished — active time and counters.
    /// </summary>
    public sealed class SessionFigures
    {
        /// <summary>When the invoice reached the screen — the start of the session.</summary>
        public DateTime ResultReceivedAt { get; set; }

        /// <summary>When «Сохранить» was pressed.</summary>
        public DateTime SavedAt { get; set; }

        /// <summary>Time between the two, counted rather than assumed — see <see cref="ActivityRule"/>.</summary>
        public TimeSpan ActiveTime { get; set; }

        public int LinesDeleted { get; set; }
        public int LinesAdded { get; set; }
        public int ManualSearches { get; set; }
    }

    /// <summary>
    /// Accumulates one session's work until «Сохранить».
    /// </summary>
    public sealed class SessionTracker
    {
        private readonly Func<DateTime> _utcNow;
        private DateTime _startedAt;
        private TimeSpan _active;
        private int _deleted;
        private int _added;
        private int _searches;

        public SessionTracker(Func<DateTime> utcNow)
        {
            _utcNow = utcNow ?? throw new ArgumentNullException(nameof(utcNow));
            // Started at construction as well, so a snapshot taken before Start still has a start
            // time.
            _startedAt = _utcNow();
        }

        public void Start()
        {
            // Start clears every counter together with the start time. A new invoice must begin
            // here, or it inherits the previous one's work.
            _startedAt = _utcNow();
            _active = TimeSpan.Zero;
            _deleted = 0;
            _added = 0;
            _searches = 0;
        }

        public void AddActive(TimeSpan counted)
        {
            // Zero and negative slices are ignored, matching ActivityRule.Counted, which returns
            // zero for anything it does not count.
            if (counted > TimeSpan.Zero)
            {
                _active += counted;
            }
        }

        public void LinesDeleted(int count)
        {
            // A zero or negative count leaves the total unchanged.
            if (count > 0)
            {
                _deleted += count;
            }
        }

        public void LineAdded()
        {
            _added += 1;
        }

        public void ManualSearch()
        {
            _searches += 1;
        }

        public SessionFigures Snapshot()
        {
            return new SessionFigures
            {
                ResultReceivedAt = _startedAt,
                SavedAt = _utcNow(),
                ActiveTime = _active,
                LinesDeleted = _deleted,
                LinesAdded = _added,
                ManualSearches = _searches,
            };
        }
    }
}
