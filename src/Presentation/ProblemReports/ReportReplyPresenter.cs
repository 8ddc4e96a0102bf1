using System;
using System.Threading.Tasks;
using System.Windows.Forms;

using InvoiceAI.Application.ProblemReports;

namespace InvoiceAI.Presentation.ProblemReports
{
    /// <summary>
    /// Показывает ответ поверх окна модуля. Вызов может прийти не в потоке интерфейса,
    /// поэтому диалог создаётся через BeginInvoke владельца.
    /// </summary>
    internal sealed class ReportReplyPresenter : IReportReplyPresenter
    {
        private readonly Control _owner;

        public ReportReplyPresenter(Control owner)
        {
            _owner = owner ?? throw new ArgumentNullException("owner");
        }

        public Task<bool> PresentAsync(ReportReply reply)
        {
            var completion = new TaskCompletionSource<bool>();
            // A handle destroyed before the posted delegate runs resolves to "not shown".
            EventHandler destroyed = (sender, args) => completion.TrySetResult(false);
            _owner.HandleDestroyed += destroyed;
            completion.Task.ContinueWith(
                task => _owner.HandleDestroyed -= destroyed,
                TaskContinuationOptions.ExecuteSynchronously);
            try
            {
                // BeginInvoke returns at once. The task completes only when the dialog closes, or
                // fails to show, on the owner's thread. It throws if the owner has no window
                // handle.
                _owner.BeginInvoke(new Action(() => Show(reply, completion)));
            }
            catch (InvalidOperationException)
            {
                // Окно владельца недоступно: показывать некуда.
                completion.TrySetResult(false);
            }
            return completion.Task;
        }

        private void Show(ReportReply reply, TaskCompletionSource<bool> completion)
        {
            try
            {
                using (var dialog = new ReportReplyDialog(reply))
                {
                    dialog.ShowDialog(_owner);
                    // The result is true whenever the dialog was shown and closed, whatever button
                    // was used.
                    completion.TrySetResult(true);
                }
            }
            catch (Exception exception)
            {
                // Failures while building or showing the dialog go to whoever awaits the task, not
                // to the UI thread's exception handler.
                completion.TrySetException(exception);
            }
        }
    }
}
