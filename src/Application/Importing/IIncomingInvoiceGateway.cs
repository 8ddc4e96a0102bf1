using System;
using System.Collections.Generic;

namespace InvoiceAI.Application.Importing
{
    /// <summary>
    /// The host's add-incoming-document and add-rows operations, reduced to the two calls the
    /// orchestrator makes — so the flow logic has no dependency on how the host stores documents.
    /// </summary>
    /// <remarks>
    /// The orchestrator only knows this interface and the <see cref="IncomingInvoiceDraft"/> model;
    /// URLs, window lookups and hidden buttons stay in the plugin.
    /// </remarks>
    public interface IIncomingInvoiceGateway
    {
        /// <summary>
        /// Saves the draft (new or replacing) and reports the document's identity afterwards.
        /// </summary>
        /// <exception cref="Exception">The host stored nothing or its save gesture was unavailable.</exception>
        SavedIncomingInvoice Save(IncomingInvoiceDraft draft);

        /// <summary>
        /// Adds lines to an existing document.
        /// </summary>
        SavedIncomingInvoice AppendLines(Guid documentId, IReadOnlyList<IncomingInvoiceDraftLine> lines);
    }
}
