/*
 * Carries the two ways supplier creation can end: the created supplier with the route that made
 * it, or an exception naming the failing route. Both copy the skipped routes into a list of their
 * own and treat null as empty, so Skipped is never null and later changes to the source sequence
 * do not show through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InvoiceAI.Infrastructure.Backend;

namespace InvoiceAI.Application.Importing
{
    internal sealed class SupplierCreationResult
    {
        public BackendClient.CreatedSupplier Supplier { get; }

        public SupplierCreationRouteKind Route { get; }

        /// <summary>Маршруты, которые нечем было обслужить выше по порядку. Держатель обязан вывести их в лог.</summary>
        public IReadOnlyList<SkippedRoute> Skipped { get; }

        public SupplierCreationResult(
            BackendClient.CreatedSupplier supplier,
            SupplierCreationRouteKind route,
            IEnumerable<SkippedRoute> skipped)
        {
            Supplier = supplier;
            Route = route;
            Skipped = (skipped ?? Enumerable.Empty<SkippedRoute>()).ToList();
        }
    }

    internal sealed class SupplierCreationException : Exception
    {
        public SupplierCreationRouteKind Route { get; }

        public IReadOnlyList<SkippedRoute> Skipped { get; }

        public SupplierCreationException(
            string message,
            SupplierCreationRouteKind route,
            Exception inner,
            IEnumerable<SkippedRoute> skipped = null) : base(message, inner)
        {
            Route = route;
            Skipped = (skipped ?? Enumerable.Empty<SkippedRoute>()).ToList();
        }

        /// <summary>
        /// Properties here are get-only, so adding skipped routes builds a new exception. It keeps
        /// the same message, route and inner error and replaces any earlier skipped list.
        /// </summary>
        public SupplierCreationException WithSkipped(IEnumerable<SkippedRoute> skipped)
        {
            return new SupplierCreationException(Message, Route, InnerException, skipped);
        }
    }
}
