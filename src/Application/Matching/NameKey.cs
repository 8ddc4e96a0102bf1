using System.Linq;

namespace InvoiceAI.Application.Matching
{
    /// <summary>
    /// The lowercased name the matcher compares by: the name's tokens joined by single spaces,
    /// so "  Шок. МОЛОЧНИЙ 2,5% " is "шок молочний 2.5". Memory, the alias dictionary and the
    /// ledgers key names this way.
    /// </summary>
    public static class NameKey
    {
        /// <summary>Never null: a null or blank name gives "".</summary>
        public static string Of(string name)
        {
            return string.Join(" ", MatchText.Tokenize(name).Select(token => token.Text));
        }
    }
}
