/*
 * Physical family of a unit: weight, volume, or unknown when it is neither.
 */
using InvoiceAI.Localization;

namespace InvoiceAI.Application.Packaging
{
    public enum UnitFamily
    {
        Unknown = 0,
        Weight = 1,
        Volume = 2
    }
}
