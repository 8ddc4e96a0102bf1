namespace InvoiceAI.Application.Reconciliation
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Newtonsoft.Json;

    /// <summary>One line of a saved document as the ledger records it.</summary>
    public sealed class LedgerLine
    {
        /// <summary>Gets or sets the 1-based loading number.</summary>
        public int No { get; set; }

        /// <summary>Gets or sets the id the saved invoice item carries.</summary>
        public Guid ItemId { get; set; }

        /// <summary>Gets or sets the product the line was allocated to at save time.</summary>
        public Guid ProductId { get; set; }

        /// <summary>Gets or sets the matching key of the name the line carried at save time.</summary>
        public string NameKey { get; set; }

        /// <summary>Gets or sets the supplier code in the shape the matching key uses.</summary>
        public string SupplierCode { get; set; }

        /// <summary>
        /// Records the name as the matching key of it, so the full name never
        /// reaches the ledger type: Json.NET assigns a setter with a JsonProperty
        /// whatever its access modifier.
        /// </summary>
        [JsonProperty]
        private string PrintedName
        {
            // The property has no getter, so Json.NET reads a stored PrintedName into NameKey but
            // never writes PrintedName back.
            set => NameKey = Matching.NameKey.Of(value);
        }
    }

    /// <summary>The lines one saved document placed into inventory for allocating.</summary>
    public sealed class LedgerEntry
    {
        /// <summary>Gets or sets the reconciliation id of the purchase invoice.</summary>
        public Guid DocumentId { get; set; }

        /// <summary>Gets or sets the organization the run uploads for.</summary>
        public string OrganizationId { get; set; }

        /// <summary>Gets or sets the UTC instant of the save.</summary>
        public DateTime SavedAtUtc { get; set; }

        /// <summary>Gets or sets how many checkpoints were computed.</summary>
        public int CheckpointsDone { get; set; }

        /// <summary>Gets or sets how often reading the document from the system failed.</summary>
        public int ReadFailures { get; set; }

        /// <summary>Gets or sets how many computed reports were rejected for delivery.</summary>
        public int Rejections { get; set; }

        /// <summary>
        /// Adds lines, replacing those already recorded under the same number and
        /// keeping the ledger ordered by it, so that a save done twice counts once.
        /// </summary>
        /// <param name="added">The lines to add.</param>
        public void Merge(IEnumerable<LedgerLine> added)
        {
            // A later line with the same number replaces an earlier one, also within the same
            // batch, so the last of duplicates wins.
            foreach (LedgerLine line in added)
            {
                this.Lines.RemoveAll(existing => existing.No == line.No);
                this.Lines.Add(line);
            }

            // OrderBy is stable and builds a new list, so Lines is replaced rather than sorted in
            // place.
            this.Lines = this.Lines.OrderBy(line => line.No).ToList();
        }

        /// <summary>Gets or sets the recorded lines, ordered by number.</summary>
        public List<LedgerLine> Lines { get; set; } = new List<LedgerLine>();
    }
}
