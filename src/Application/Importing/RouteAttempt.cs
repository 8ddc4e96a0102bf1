/*
 * Holds the outcome of one supplier-creation attempt in exactly one of two states: a created
 * supplier, or the reason the route stepped aside. The constructor is private, and both factories
 * reject null, so exactly one of Supplier and Unavailability is ever set.
 */
using System;
using InvoiceAI.Infrastructure.Backend;

namespace InvoiceAI.Application.Importing
{
    /// <summary>
    /// Исход одной попытки создать сотрудника. Контракт между адаптером маршрута и основной
    /// программой: адаптер решает «не могу — иди дальше», программа — «попробую следующий
    /// маршрут», и ни одна из сторон не разбирает чужой текст.
    /// </summary>
    internal sealed class RouteAttempt
    {
        /// <summary>Маршрут создал сотрудника.</summary>
        public BackendClient.CreatedSupplier Supplier { get; }

        /// <summary>Почему маршрут отступил; null только для успешной попытки.</summary>
        public RouteUnavailability Unavailability { get; }

        /// <summary>
        /// True exactly when the attempt came from Created, because Unavailable always leaves
        /// Supplier null.
        /// </summary>
        public bool Succeeded => Supplier != null;

        private RouteAttempt(BackendClient.CreatedSupplier supplier, RouteUnavailability unavailability)
        {
            Supplier = supplier;
            Unavailability = unavailability;
        }

        public static RouteAttempt Created(BackendClient.CreatedSupplier supplier)
        {
            if (supplier == null) throw new ArgumentNullException(nameof(supplier));
            return new RouteAttempt(supplier, null);
        }

        public static RouteAttempt Unavailable(RouteUnavailability unavailability)
        {
            if (unavailability == null) throw new ArgumentNullException(nameof(unavailability));
            return new RouteAttempt(null, unavailability);
        }
    }
}
