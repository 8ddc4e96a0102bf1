using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace InvoiceAI.Domain
{
    public sealed class ParsedInvoice
    {
        public string Supplier { get; set; }
        public string InvoiceNumber { get; set; }
        public DateTime? InvoiceDate { get; set; }
        public DateTime? DueDate { get; set; }
        public string Currency { get; set; }

        /// <summary>
        /// Alias of TotalWithVat: the mapper copies whichever of the two is present into the other.
        /// </summary>
        [JsonProperty("totalAmount")]
        public decimal? TotalAmount { get; set; }

        /// <summary>
        /// Net, gross and VAT totals may each be missing; the mapper only derives the net total
        /// from the other two.
        /// </summary>
        public decimal? TotalWithoutVat { get; set; }
        public decimal? TotalWithVat { get; set; }
        public decimal? VatAmount { get; set; }

        /// <summary>
        /// Excise tax owed on this invoice. Null when it is not known.
        /// </summary>
        public decimal? ExciseAmount { get; set; }

        public bool ExciseAllocated { get; set; }

        [JsonProperty("syrveSupplierId")]
        public Guid? SyrveSupplierId { get; set; }

        /// <summary>
        /// The store the whole invoice belongs in, as read from the invoice header.
        /// Null on an invoice without one.
        /// </summary>
        [JsonProperty("headerStoreId")]
        public Guid? HeaderStoreId { get; set; }

        /// <summary>
        /// Lists start empty, but JSON can still set them to null; the mapper replaces null with an
        /// empty list.
        /// </summary>
        public List<ParsedLine> Items { get; set; } = new List<ParsedLine>();
        public List<string> Corrections { get; set; } = new List<string>();
        public List<string> SkippedLines { get; set; } = new List<string>();
    }
}
