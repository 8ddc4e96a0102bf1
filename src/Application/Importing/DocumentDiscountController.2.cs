/*
 * Before a parsed invoice is saved, this code checks whether its document total disagrees with its
 * lines and settles the difference with the user through the injected view.
 * ResolveDocumentTotalBeforeSave decides whether saving may go on. It only reports a shortfall,
 * asks about tare lines, or offers to spread the excess as a discount. ApplyDocumentDiscount does
 * the spreading and can also be run on its own, in which case it asks the user first. Both
 * re-inspect the invoice on each call, so they always see its current lines.
 */
using System;

namespace InvoiceAI.Application.Importing
{
    public sealed class DocumentDiscountController
    {
        private readonly IDiscountPromptView _view;

        public DocumentDiscountController(IDiscountPromptView view)
        {
            // The view is required because every path below reports to the user or asks for
            // confirmation.
            _view = view ?? throw new ArgumentNullException(nameof(view));
        }

        public bool ResolveDocumentTotalBeforeSave(Domain.ParsedInvoice invoice)
        {
            var mismatch = InvoiceTotalReconciler.Inspect(invoice);
            if (!mismatch.RequiresAttention)
                return true;

            // The difference is read with .Value, so a mismatch that needs attention is expected
            // to carry a with-VAT difference; a null here would throw before any prompt.
            decimal difference = mismatch.DifferenceWithVat!.Value;
            // When nothing can be distributed, the gap is only shown in the status as an absolute
            // value with two decimals, and saving is allowed.
            if (!mismatch.CanDistributeDiscount)
            {
                _view.SetStatus(Localization.Strings.Format(
                    "Discount_ShortfallAcknowledged",
                    Math.Abs(difference).ToString("N2")));
                return true;
            }

            // With a tare-like line present, the user's answer alone decides the save and no
            // discount is applied.
            if (InvoiceTotalReconciler.HasTareLikeLine(invoice))
            {
                string tarePrompt = Localization.Strings.Format(
                    "Discount_TarePrompt",
                    difference.ToString("N2"));
                return _view.Confirm(tarePrompt, Localization.Strings.Get("Discount_TareTitle"));
            }

            string prompt = Localization.Strings.Format(
                "Discount_OverPrompt",
                difference.ToString("N2"));

            if (!_view.Confirm(prompt, Localization.Strings.Get("Discount_Title")))
                return false;

            // Passing confirmedForSave true skips the second, manual prompt, because the user has
            // just agreed.
            return ApplyDocumentDiscount(invoice, confirmedForSave: true);
        }

        public bool ApplyDocumentDiscount(Domain.ParsedInvoice invoice, bool confirmedForSave)
        {
            try
            {
                var mismatch = InvoiceTotalReconciler.Inspect(invoice);
                if (!mismatch.CanDistributeDiscount)
                {
                    _view.SetStatus(Localization.Strings.Get("Discount_NoneToDistribute"));
                    if (!confirmedForSave)
                        _view.ShowInfo(Localization.Strings.Get("Discount_NoneToDistribute"), "Invoice AI");
                    // Saving passes only when the mismatch needs no attention.
                    return !mismatch.RequiresAttention;
                }

                if (!confirmedForSave)
                {
                    string prompt = Localization.Strings.Format(
                        "Discount_ManualPrompt",
                        mismatch.DifferenceWithVat!.Value.ToString("N2"));

                    if (!_view.Confirm(prompt, Localization.Strings.Get("Discount_Title")))
                        return false;
                }

                // The snapshot is pushed before the lines change so that undo restores the state
                // before distribution; refresh and MarkChanged follow the change so the view shows
                // it.
                _view.PushUndoSnapshot();
                var result = InvoiceTotalReconciler.DistributeDocumentDiscount(invoice);
                _view.RefreshItems();
                _view.MarkChanged();
                _view.SetStatus(Localization.Strings.Format(
                    "Discount_AppliedSummary",
                    result.AmountWithVat.ToString("N2"),
                    result.LineCount));
                return true;
            }
            catch (InvoiceTotalReconciliationException ex)
            {
                _view.SetStatus(ex.Message);
                _view.ShowWarning(ex.Message, Localization.Strings.Get("Discount_CheckTotalTitle"));
                return false;
            }
        }
    }
}
