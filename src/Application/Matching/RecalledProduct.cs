using System;

namespace InvoiceAI.Application.Matching
{
    /// <summary>
    /// A product recalled through a remembered name like the one asked for, and how alike the
    /// two names are (0..100).
    /// </summary>
    public sealed class RecalledProduct
    {
        public RecalledProduct(Guid productId, int score)
        {
            ProductId = productId;
            Score = score;
        }

        public Guid ProductId { get; }
        public int Score { get; }
    }
}
