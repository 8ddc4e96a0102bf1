namespace InvoiceAI.Domain
{
    /// <summary>
    /// Where the operator's choice came from. Unknown comes first, so a missing or unknown
    /// "channel" reads as Unknown.
    /// </summary>
    public enum ChoiceChannel
    {
        Unknown = 0,
        List,
        Search,
        Created
    }
}
