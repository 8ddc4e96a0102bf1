using System;
using System.Windows.Forms;
using InvoiceAI.Application.ProblemReports;
using InvoiceAI.Infrastructure.Diagnostics;
using InvoiceAI.Infrastructure.ProblemReports;
using InvoiceAI.Localization;

namespace InvoiceAI.Presentation.ProblemReports
{
    /// <summary>
    /// Точка входа «Сообщить о проблеме»: сборка <see cref="ProblemReportService"/> и показ диалога.
    /// Снимок экрана делается с окна верхнего уровня, из которого открыт диалог.
    /// </summary>
    internal sealed class ProblemReportLauncher
    {
        private readonly ProblemReportService _service;
        // Окно верхнего уровня владельца диалога (для снимка экрана).
        private nint _window;

        /// <param name="companyId">идентификатор компании для отправки отчёта.</param>
        /// <param name="lastDocumentId">идентификатор последнего документа.</param>
        public ProblemReportLauncher(Func<string> companyId, Func<string> lastDocumentId)
        {
            _service = new ProblemReportService(PluginDiagnostics.LogSource(),
                BackendProblemReportTarget.For(companyId), new DesktopEnvironmentInfo(),
                lastDocumentId, new WindowScreenshotSource(delegate { return _window; }));
        }

        /// <summary>
        /// Показать диалог. True — отчёт отправлен.
        /// </summary>
        public bool Show(IWin32Window owner, ProblemReportOrigin origin, string errorSummary)
        {
            // This must be set before the dialog is built, because a capture can happen as soon as
            // the screenshot box is ticked.
            _window = TopLevelWindow(owner);
            using (var dialog = new ProblemReportDialog(_service, origin, errorSummary))
            {
                if (dialog.ShowDialog(owner) != DialogResult.OK) return false;
            }
            MessageBox.Show(owner, Strings.Get("Report_Sent"), "Invoice AI",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return true;
        }

        internal static nint TopLevelWindow(IWin32Window owner)
        {
            // For a control, its top-level form is captured rather than the control itself; a null
            // owner gives a zero handle.
            var control = owner as Control;
            if (control != null && control.TopLevelControl != null)
                return control.TopLevelControl.Handle;
            return owner == null ? IntPtr.Zero : owner.Handle;
        }
    }
}
