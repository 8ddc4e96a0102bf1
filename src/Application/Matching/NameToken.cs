namespace InvoiceAI.Application.Matching
{
    /// <summary>
    /// One token of a name as <see cref="MatchText.Tokenize"/> cuts it: its lowercase text,
    /// whether it is a word (letters only; numbers and sizes are not), whether it is written in
    /// Cyrillic, and whether the source shortened it with a point («шок.», «мол.»).
    /// </summary>
    internal sealed class NameToken
    {
        public NameToken(string text, bool isWord, bool cyrillic, bool abbreviated)
        {
            Text = text;
            IsWord = isWord;
            Cyrillic = cyrillic;
            Abbreviated = abbreviated;
        }

        public string Text { get; }
        public bool IsWord { get; }
        public bool Cyrillic { get; }
        public bool Abbreviated { get; }
    }
}
