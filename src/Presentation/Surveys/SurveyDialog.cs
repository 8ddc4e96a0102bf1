/*
 * Hosts one survey in a modal, resizable window: a SurveyDraft built from the definition is shared
 * with a fill-docked SurveyPanel that writes answers into it, while a bottom footer holds the
 * submit and postpone buttons and a hint label. Every draft Changed event re-runs UpdateState, so
 * submit is enabled and the hint hidden exactly when the draft reports IsComplete. Submit closes
 * with DialogResult.OK. The postpone button is the CancelButton, so it and Escape close the dialog
 * without OK. Answers reads the draft once the dialog has closed.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using InvoiceAI.Application.Surveys;
using InvoiceAI.Localization;

namespace InvoiceAI.Presentation.Surveys
{
    internal sealed class SurveyDialog : Form
    {
        private readonly SurveyDraft _draft;
        private readonly SimpleButton _submit;
        private readonly Label _hint;

        public SurveyDialog(SurveyDefinition survey)
        {
            _draft = new SurveyDraft(survey);
            Text = string.IsNullOrWhiteSpace(survey.Title) ? "Invoice AI" : survey.Title;
            ClientSize = new Size(680, 560);
            MinimumSize = new Size(560, 420);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;

            var footer = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = SystemColors.Control };
            _submit = new SimpleButton { Text = Strings.Get("Survey_Submit"), Width = 120, Height = 30, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            var later = new SimpleButton { Text = Strings.Get("Survey_Later"), Width = 150, Height = 30, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            _hint = new Label { Text = Strings.Get("Survey_Incomplete"), ForeColor = SystemColors.GrayText, AutoSize = false, Left = 16, Top = 10, Width = 330, Height = 38, UseCompatibleTextRendering = false };
            footer.Controls.Add(_hint);
            footer.Controls.Add(_submit);
            footer.Controls.Add(later);
            footer.Resize += (sender, args) => PlaceButtons(footer, later);
            PlaceButtons(footer, later);
            _submit.Click += (sender, args) =>
            {
                DialogResult = DialogResult.OK;
            };

            var panel = new SurveyPanel(survey, _draft) { Dock = DockStyle.Fill };
            Controls.Add(panel);
            // Added after the panel so the bottom-docked footer is laid out first and the fill
            // panel takes only the space that remains.
            Controls.Add(footer);
            AcceptButton = null;
            CancelButton = later;
            _draft.Changed += UpdateState;
            UpdateState();
        }

        public IReadOnlyList<SurveyAnswer> Answers => _draft.ToAnswers();

        private void PlaceButtons(Control footer, Control later)
        {
            // With a 680-wide footer, the postpone button spans 514 to 664 and submit spans 386 to
            // 506, both 13 pixels from the top.
            later.SetBounds(footer.ClientSize.Width - later.Width - 16, 13, later.Width, later.Height);
            _submit.SetBounds(later.Left - _submit.Width - 8, 13, _submit.Width, _submit.Height);
        }

        private void UpdateState()
        {
            _submit.Enabled = _draft.IsComplete;
            _hint.Visible = !_draft.IsComplete;
        }
    }
}
