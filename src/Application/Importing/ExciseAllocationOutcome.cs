/*
 * Three possible outcomes when excise is allocated: applied, ambiguous or not found.
 */
namespace InvoiceAI.Application.Importing
{
    public enum ExciseAllocationOutcome
    {
        Applied = 0,
        Ambiguous = 1,
        NotFound = 2
    }
}
