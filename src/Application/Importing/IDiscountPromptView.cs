/*
 * Callbacks a discount prompt uses to talk to its screen: status text, confirm, warning and info
 * dialogs, refreshing the items, flagging a change and pushing an undo snapshot.
 */
using InvoiceAI.Application.Matching;
using InvoiceAI.Domain;
using InvoiceAI.Localization;

namespace InvoiceAI.Application.Importing
{
    public interface IDiscountPromptView
    {
        void SetStatus(string text);

        bool Confirm(string message, string title);

        void ShowWarning(string message, string title);

        void ShowInfo(string message, string title);

        void RefreshItems();

        void MarkChanged();

        void PushUndoSnapshot();
    }
}
