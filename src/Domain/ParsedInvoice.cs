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
        /// Only these members carry explicit JSON names; the rest are written under their property
        /// names.
        /// </summary>
        [JsonProperty("totalAmount")]
        public decimal? TotalAmount { get; set; }

        public decimal? TotalWithoutVat { get; set; }
        public decimal? TotalWithVat { get; set; }
        public decimal? VatAmount { get; set; }
        /// <summary>
        /// No relation between the totals, VAT and excise is enforced here; each may be null
        /// independently.
        /// </summary>
        public decimal? ExciseAmount { get; set; }

        // True when the excise figure was shared out across the lines.
        public bool ExciseAllocated { get; set; }

        // The supplier as found in Syrve's reference book. Null until resolved.
        [JsonProperty("syrveSupplierId")]
        public Guid? SyrveSupplierId { get; set; }

        // The warehouse the document as a whole belongs to, or null.
        [JsonProperty("headerStoreId")]
        public Guid? HeaderStoreId { get; set; }

        /// <summary>
        /// These lists start empty rather than null for a newly built invoice.
        /// </summary>
        public List<ParsedLine> Items { get; set; } = new List<ParsedLine>();
        public List<string> Corrections { get; set; } = new List<string>();

        // Lines in the table that were left out of Items.
        public List<string> SkippedLines { get; set; } = new List<string>();
    }
}
