namespace InvoiceAI.Domain
{
    public enum MatchKind
    {
        None = 0,
        Suspicious = 1,
        Fuzzy = 2,
        Exact = 3
    }
}
