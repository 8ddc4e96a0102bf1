/*
 * Sources a CrmId can be taken from: license, server fingerprint, corporation or department.
 */
namespace InvoiceAI.Infrastructure.Syrve
{
    internal enum CrmIdSource
    {
        License,
        ServerFingerprint,
        Corporation,
        Department
    }
}
