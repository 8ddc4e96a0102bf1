/*
 * Creates a supplier in the back-office directory from a normalized draft, under an id the caller
 * chooses.
 */
using System;
using InvoiceAI.Application.Importing;

namespace InvoiceAI.Infrastructure.Syrve
{
    /// <summary>
    /// Создание сотрудника (поставщика) в справочнике back-office.
    /// </summary>
    internal interface ISyrveUserGateway
    {
        SyrveUserCreation CreateSupplier(Guid id, SupplierDraft draft);
    }
}
