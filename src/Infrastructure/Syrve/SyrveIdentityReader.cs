/*
 * Builds one identity by running each configured source, in the order given, against a fresh
 * builder, and ignores any source that throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace InvoiceAI.Infrastructure.Syrve
{
    internal sealed class SyrveIdentityReader : ISyrveIdentityReader
    {
        private readonly IReadOnlyList<ISyrveIdentitySource> _sources;

        public SyrveIdentityReader(IEnumerable<ISyrveIdentitySource> sources)
        {
            // The sequence is materialized once here, so each Read walks the same sources.
            _sources = (sources ?? throw new ArgumentNullException(nameof(sources))).ToList();
        }

        public SyrveIdentity Read()
        {
            var builder = new SyrveIdentityBuilder();
            foreach (var source in _sources)
            {
                try
                {
                    // A source that throws partway keeps whatever it had already added to the
                    // builder.
                    source.Contribute(builder);
                }
                catch
                {
                    // Недоступный источник не должен ломать чтение остальных.
                }
            }
            return builder.Build();
        }
    }
}
