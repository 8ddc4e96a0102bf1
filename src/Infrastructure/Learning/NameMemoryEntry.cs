using System;

namespace InvoiceAI.Infrastructure.Learning
{
	/// <summary>
	/// One remembered printed name of a supplier: the product it stands for, when it was last
	/// learned or adopted, and the history flag - set when the pair came from the back office's
	/// history or the shared memory rather than from an invoice saved here.
	/// </summary>
	public sealed class NameMemoryEntry
	{
		public Guid ProductId { get; set; }

		public DateTime SeenAtUtc { get; set; }

		public bool FromHistory { get; set; }
	}
}
