/*
 * Records how supplier creation ended: either the successful result, or the failing route with its
 * skipped routes and the error.
 */
using System;
using System.Collections.Generic;

namespace InvoiceAI.Application.Importing
{
    internal interface ISupplierCreationAudit
    {
        void Created(SupplierCreationResult result);

        void Failed(SupplierCreationRouteKind route, IReadOnlyList<SkippedRoute> skipped, Exception error);
    }
}
