/*
 * The learned package of one product: ratio (default 1), unit name and optional container.
 */
using System;

namespace InvoiceAI.Infrastructure.Learning
{
	public sealed class PackageLearningEntry
	{
		public decimal Ratio { get; set; } = 1m;

		public string UnitName { get; set; }

		public Guid? ContainerId { get; set; }
	}
}
