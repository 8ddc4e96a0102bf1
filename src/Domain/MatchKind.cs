/*
 * Strength of a product match, from none up to automatically accepted.
 */
namespace InvoiceAI.Domain
{
    public enum MatchKind
    {
        None = 0,
        Suspicious = 1,
        Fuzzy = 2,
        Exact = 3,
        // A ranked match the matcher accepts on its own (ready).
        Auto = 4
    }
}
