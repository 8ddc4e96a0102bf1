using System;
using InvoiceAI.Domain;
using InvoiceAI.Localization;

namespace InvoiceAI.Application.Importing
{
    /// <summary>
    /// Console-free reconciliation policy for the host form.  All worker, history, undo, grid
    /// and status effects stay behind <see cref="IDiscountPromptView"/>.
    /// </summary>
    public sealed class DocumentDiscountController
    {
        private readonly IDiscountPromptView _view;

        public DocumentDiscountController(IDiscountPromptView view)
        {
            _view = view ?? throw new ArgumentNullException(nameof(view));
        }

        /// <summary>
        /// Mandatory pre-save gate.  A down total mismatch is a primary confirmation action;
        /// a tare line substitutes a warehouse-weighing warning before the same distribution.
        /// </summary>
        public bool ResolveDocumentTotalBeforeSave(ParsedInvoice invoice)
        {
            var preview = InvoiceTotalReconciler.Inspect(invoice);
            // When nothing needs attention, the save goes ahead with no prompt.
            if (!preview.RequiresAttention) return true;

            var shortfall = preview.DifferenceWithVat.Value;
            // When nothing can be distributed, the shortfall is only reported and the save
            // continues.
            if (!preview.CanDistributeDiscount)
            {
                _view.SetStatus(Strings.Format("Discount_ShortfallAcknowledged",
                    Math.Abs(shortfall).ToString("N2")));
                return true;
            }

            string prompt;
            // Accepting the tare warning returns true without distributing anything; declining it
            // blocks the save.
            if (InvoiceTotalReconciler.HasTareLikeLine(invoice))
            {
                // The tare warning replaces the discount question; asking both about the same value is noise.
                var tarePrompt = Strings.Format("Discount_TarePrompt", shortfall.ToString("N2"));
                return _view.Confirm(tarePrompt, Strings.Get("Discount_TareTitle"));
            }

            prompt = Strings.Format("Discount_OverPrompt", shortfall.ToString("N2"));
            if (!_view.Confirm(prompt, Strings.Get("Discount_Title"))) return false;
            // confirmedForSave skips the second prompt, since the user has already agreed.
            return ApplyDocumentDiscount(invoice, confirmedForSave: true);
        }

        /// <summary>Manual path, also used only after the mandatory pre-save question has been accepted.</summary>
        public bool ApplyDocumentDiscount(ParsedInvoice invoice, bool confirmedForSave)
        {
            try
            {
                var preview = InvoiceTotalReconciler.Inspect(invoice);
                if (!preview.CanDistributeDiscount)
                {
                    _view.SetStatus(Strings.Get("Discount_NoneToDistribute"));
                    if (!confirmedForSave)
                        _view.ShowInfo(Strings.Get("Discount_NoneToDistribute"), "Invoice AI");
                    // Succeeds only when the totals did not need attention in the first place.
                    return !preview.RequiresAttention;
                }

                if (!confirmedForSave)
                {
                    var prompt = Strings.Format("Discount_ManualPrompt",
                        preview.DifferenceWithVat.Value.ToString("N2"));
                    if (!_view.Confirm(prompt, Strings.Get("Discount_Title"))) return false;
                }

                // The snapshot is taken before any line changes, so undo restores the totals as
                // they were before the discount.
                _view.PushUndoSnapshot();
                var applied = InvoiceTotalReconciler.DistributeDocumentDiscount(invoice);
                _view.RefreshItems();
                _view.MarkChanged();
                _view.SetStatus(Strings.Format("Discount_AppliedSummary",
                    applied.AmountWithVat.ToString("N2"), applied.LineCount));
                return true;
            }
            catch (InvoiceTotalReconciliationException ex)
            {
                _view.SetStatus(ex.Message);
                _view.ShowWarning(ex.Message, Strings.Get("Discount_CheckTotalTitle"));
                return false;
            }
        }
    }
}
