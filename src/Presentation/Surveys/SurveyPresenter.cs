/*
 * Shows a survey as a modal dialog owned by a given control and reports the outcome as a task.
 * PresentAsync posts Show to the owner's thread and returns the completion's task at once. Show
 * completes it with Answered when the dialog closes with OK, with Postponed otherwise, or with the
 * exception if building or showing fails. Every path uses TrySet, so whichever outcome arrives
 * first wins and later ones are ignored.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using InvoiceAI.Application.Surveys;

namespace InvoiceAI.Presentation.Surveys
{
    /// <summary>
    /// Marshals onto the UI thread; a failure to reach it resolves to "not shown" rather than
    /// hanging the shell.
    /// </summary>
    internal sealed class SurveyPresenter : ISurveyPresenter
    {
        private readonly Control _owner;

        public SurveyPresenter(Control owner)
        {
            _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        }

        public Task<SurveyPresentation> PresentAsync(SurveyDefinition survey)
        {
            var completion = new TaskCompletionSource<SurveyPresentation>();
            // A handle destroyed before the posted delegate runs resolves to "not shown".
            EventHandler destroyed = (sender, args) => completion.TrySetResult(SurveyPresentation.NotShown());
            _owner.HandleDestroyed += destroyed;
            // Once the task settles by any path, the handler is removed so the owner keeps no
            // reference to this completion.
            completion.Task.ContinueWith(
                task => _owner.HandleDestroyed -= destroyed,
                TaskContinuationOptions.ExecuteSynchronously);
            try
            {
                // BeginInvoke returns at once; when the owner has no window handle it throws
                // InvalidOperationException, which resolves to NotShown.
                _owner.BeginInvoke(new Action(() => Show(survey, completion)));
            }
            catch (InvalidOperationException)
            {
                completion.TrySetResult(SurveyPresentation.NotShown());
            }

            return completion.Task;
        }

        private void Show(SurveyDefinition survey, TaskCompletionSource<SurveyPresentation> completion)
        {
            try
            {
                using (var dialog = new SurveyDialog(survey))
                {
                    var outcome = dialog.ShowDialog(_owner);
                    completion.TrySetResult(outcome == DialogResult.OK
                        ? SurveyPresentation.Answered(dialog.Answers)
                        : SurveyPresentation.Postponed());
                }
            }
            catch (Exception error)
            {
                completion.TrySetException(error);
            }
        }
    }
}
