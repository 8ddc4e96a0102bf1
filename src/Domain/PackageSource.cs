/*
 * Where a line's package value came from, or why no value was set.
 */
namespace InvoiceAI.Domain
{
    public enum PackageSource
    {
        None,
        NameGuess,
        SyrveContainer,
        Learned,
        Unresolved,
        UnitConversion,
        NotApplicable
    }
}
