namespace InvoiceAI.Domain
{
    /// <summary>Where a suggested product came from: name ranking, supplier code, memory or the shared dictionary.</summary>
    public enum SuggestionSource
    {
        Text = 0,
        Code,
        Memory,
        Dictionary
    }
}
