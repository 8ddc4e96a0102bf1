using System;
using System.Threading.Tasks;
using InvoiceAI.Application.Diagnostics;

namespace InvoiceAI.Application.Notices
{
    /// <summary>
    /// Runs dialog offers one after another: a person sees the next offer only
    /// after the one before has finished. A failing offer is logged and never
    /// stops the rest of the list.
    /// </summary>
    public static class SequentialOffers
    {
        public static async Task RunAsync(params Func<Task>[] offers)
        {
            foreach (var offer in offers)
            {
                try
                {
                    // ConfigureAwait(false): later offers may start off the UI thread, so an offer
                    // that touches the UI has to marshal itself.
                    await offer().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Anything thrown, including by an offer that returns no task, is logged and
                    // the loop moves to the next offer.
                    AppLog.Warn("Offers", "a dialog offer failed", ex);
                }
            }
        }
    }
}
