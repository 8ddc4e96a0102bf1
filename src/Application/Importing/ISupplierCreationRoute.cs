/*
 * One way of creating a supplier. Each route names its kind, and when it cannot proceed it returns
 * a declined attempt instead of throwing.
 */
using System.Threading.Tasks;

namespace InvoiceAI.Application.Importing
{
    internal interface ISupplierCreationRoute
    {
        SupplierCreationRouteKind Kind { get; }

        /// <summary>
        /// Создаёт сотрудника этим маршрутом. Отказ маршрута возвращается как
        /// <see cref="RouteAttempt.Unavailable"/>; исключением — только поломка этого адаптера.
        /// </summary>
        Task<RouteAttempt> AttemptAsync(SupplierDraft draft);
    }
}
