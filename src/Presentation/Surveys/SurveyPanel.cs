/*
 * Builds one editor block per survey question and lays them out by hand in a scrollable column,
 * writing each edit straight into the shared SurveyDraft. Build picks a builder by question kind.
 * Each builder adds its controls and returns a QuestionView whose Place delegate positions them
 * below a given top and returns the next free y. ArrangeContent runs on every resize, stacks
 * intro, prompts, hints, editors and the required note, then sets AutoScrollMinSize to the total
 * height. Draft Changed events drive RefreshFollowUps, which enables a scale question's comment
 * and contact editors only once that question has a score.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using InvoiceAI.Application.Surveys;
using InvoiceAI.Localization;
using InvoiceAI.Presentation.Shared;

namespace InvoiceAI.Presentation.Surveys
{
    internal sealed class SurveyPanel : UserControl
    {
        private const int Inset = 16;
        private const int QuestionGap = 22;
        private const int ScaleGap = 6;
        private const int NpsButtonHeight = 32;
        private const int CsatButtonHeight = 38;
        private const int TextHeight = 76;
        private const int OptionHeight = 26;
        private const int CommentHeight = 56;
        private const int FollowUpGap = 8;
        /// <summary>
        /// Shared by all panels: each scale or choice question takes the next value as its group
        /// index, so buttons of different questions never share a group.
        /// </summary>
        private static int groupCounter = 1000;

        private readonly SurveyDefinition _survey;
        private readonly SurveyDraft _draft;
        private readonly Font _boldFont;
        private readonly Font _smallFont;
        private readonly Label _intro;
        private readonly Label _requiredNote;
        /// <summary>
        /// One entry per question, in definition order; ArrangeContent walks this list to stack
        /// them.
        /// </summary>
        private readonly List<QuestionView> _views = new List<QuestionView>();
        /// <summary>
        /// Only scale questions that allow a comment or contact get an entry here.
        /// </summary>
        private readonly List<FollowUp> _followUps = new List<FollowUp>();

        public SurveyPanel(SurveyDefinition survey, SurveyDraft draft)
        {
            _survey = survey ?? throw new ArgumentNullException(nameof(survey));
            _draft = draft ?? throw new ArgumentNullException(nameof(draft));
            // Both derived fonts are created and owned here and are released in Dispose.
            _boldFont = new Font(Font, FontStyle.Bold);
            // One point smaller than the control font but never below 7: a 9-point font gives 8,
            // and a 7.5-point font gives 7.
            _smallFont = new Font(Font.FontFamily, Math.Max(7f, Font.Size - 1f));
            AutoScroll = true;
            BackColor = SystemColors.Window;

            _intro = TextLabel(survey.Intro, Font, SystemColors.ControlText);
            _intro.Visible = !string.IsNullOrWhiteSpace(survey.Intro);
            Controls.Add(_intro);

            foreach (var question in survey.Questions)
            {
                _views.Add(Build(question));
            }

            _requiredNote = TextLabel(Strings.Get("Survey_RequiredNote"), _smallFont, SystemColors.GrayText);
            // ArrangeContent applies the same test before it reserves space for this note.
            _requiredNote.Visible = survey.Questions.Any(question => question.Required);
            Controls.Add(_requiredNote);

            _draft.Changed += RefreshFollowUps;
            // Run once now so follow-up editors start enabled only for questions the draft has
            // already scored.
            RefreshFollowUps();
            Resize += (sender, args) => ArrangeContent();
            ArrangeContent();
        }

        private void RefreshFollowUps()
        {
            foreach (var followUp in _followUps)
            {
                var rated = _draft.ScoreOf(followUp.QuestionId).HasValue;
                if (followUp.Comment != null)
                {
                    followUp.Comment.Enabled = rated;
                }
                if (followUp.Contact != null)
                {
                    followUp.Contact.Enabled = rated;
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The draft is passed in and not owned here, so the handler is removed and a later
                // change does not touch disposed editors.
                _draft.Changed -= RefreshFollowUps;
                _boldFont.Dispose();
                _smallFont.Dispose();
            }

            base.Dispose(disposing);
        }

        private Label TextLabel(string text, Font font, Color color)
        {
            // Null text becomes empty. AutoSize is off because ArrangeContent sets each label's
            // height from LabelMeasure at the current width.
            return new Label
            {
                Text = text ?? "",
                Font = font,
                ForeColor = color,
                AutoSize = false,
                UseCompatibleTextRendering = false,
                BackColor = Color.Transparent
            };
        }

        private QuestionView Build(SurveyQuestion question)
        {
            // Required questions get a trailing asterisk on their prompt.
            var prompt = TextLabel(question.Prompt + (question.Required ? " *" : ""), _boldFont, SystemColors.ControlText);
            Controls.Add(prompt);

            switch (question.Kind)
            {
                case SurveyQuestionKind.Nps:
                    return BuildScale(question, prompt, SurveyDraft.NpsMin, SurveyDraft.NpsMax, NpsButtonHeight, "Survey_NpsLow", "Survey_NpsHigh");
                case SurveyQuestionKind.Csat:
                    return BuildScale(question, prompt, SurveyDraft.CsatMin, SurveyDraft.CsatMax, CsatButtonHeight, "Survey_CsatLow", "Survey_CsatHigh");
                case SurveyQuestionKind.Choice:
                    return BuildChoices(question, prompt);
                // Any kind other than Nps, Csat or Choice falls back to a free-text editor.
                default:
                    return BuildText(question, prompt);
            }
        }

        private QuestionView BuildScale(SurveyQuestion question, Label prompt, int first, int last, int buttonHeight, string lowKey, string highKey)
        {
            // All buttons of one scale share this group index so they act as a single-select set;
            // AllowAllUnchecked false keeps one checked once a value is picked.
            var group = ++groupCounter;
            var buttons = new List<CheckButton>();
            for (var value = first; value <= last; value++)
            {
                // A for-loop variable is shared across iterations, so without this copy every
                // handler would record last + 1.
                var captured = value;
                var button = new CheckButton { Text = value.ToString(), GroupIndex = group, AllowAllUnchecked = false };
                button.CheckedChanged += (sender, args) =>
                {
                    // Choosing another button also raises CheckedChanged on the one being
                    // unchecked; only the newly checked button writes a score.
                    if (((CheckButton)sender).Checked)
                    {
                        _draft.SetScore(question.Id, captured);
                    }
                };
                buttons.Add(button);
                Controls.Add(button);
            }

            var low = TextLabel(Strings.Get(lowKey), _smallFont, SystemColors.GrayText);
            var high = TextLabel(Strings.Get(highKey), _smallFont, SystemColors.GrayText);
            high.TextAlign = ContentAlignment.TopRight;
            Controls.Add(low);
            Controls.Add(high);

            MemoEdit comment = null;
            Label commentCaption = null;
            CheckEdit contact = null;

            if (question.AllowComment)
            {
                commentCaption = TextLabel(Strings.Get("Survey_CommentPrompt"), _smallFont, SystemColors.GrayText);
                Controls.Add(commentCaption);
                comment = new MemoEdit();
                comment.Properties.MaxLength = SurveyDraft.MaxTextLength;
                var commentEditor = comment;
                comment.EditValueChanged += (sender, args) => _draft.SetComment(question.Id, commentEditor.Text);
                Controls.Add(comment);
            }

            if (question.AllowContact)
            {
                contact = new CheckEdit();
                contact.Properties.Caption = Strings.Get("Survey_ContactMe");
                var contactEditor = contact;
                contact.CheckedChanged += (sender, args) => _draft.SetContact(question.Id, contactEditor.Checked);
                Controls.Add(contact);
            }

            // Only questions with at least one follow-up editor are tracked, so RefreshFollowUps
            // has something to enable.
            if (comment != null || contact != null)
            {
                _followUps.Add(new FollowUp(question.Id, comment, contact));
            }

            return new QuestionView(prompt, null, (top, width) =>
            {
                // For 11 buttons at width 600: the gaps take 60 and (600 - 60) / 11 = 49, inside
                // the 24 to 52 clamp. At width 300 the raw 21 is raised to 24.
                var gap = ScaleGap * (buttons.Count - 1);
                var buttonWidth = Math.Max(24, Math.Min(52, (width - gap) / buttons.Count));
                var left = Inset;
                foreach (var button in buttons)
                {
                    button.SetBounds(left, top, buttonWidth, buttonHeight);
                    left += buttonWidth + ScaleGap;
                }

                var labelsTop = top + buttonHeight + 4;
                var labelWidth = width / 2 - 4;
                // Both end labels get the taller measured height, so the follow-up editors start
                // below whichever label wraps more.
                var labelHeight = Math.Max(Measure(low, labelWidth), Measure(high, labelWidth));
                low.SetBounds(Inset, labelsTop, labelWidth, labelHeight);
                // The right-aligned high label fills the right half and ends flush with the
                // column's right edge.
                high.SetBounds(Inset + width - labelWidth, labelsTop, labelWidth, labelHeight);

                var bottom = labelsTop + labelHeight;
                if (comment != null)
                {
                    commentCaption.SetBounds(Inset, bottom + FollowUpGap, width, Measure(commentCaption, width));
                    comment.SetBounds(Inset, commentCaption.Bottom + 2, width, CommentHeight);
                    bottom = comment.Bottom;
                }
                if (contact != null)
                {
                    contact.SetBounds(Inset, bottom + FollowUpGap, width, OptionHeight);
                    bottom = contact.Bottom;
                }

                // Returns the lowest occupied y; ArrangeContent adds QuestionGap below it.
                return bottom;
            });
        }

        private QuestionView BuildChoices(SurveyQuestion question, Label prompt)
        {
            var hint = TextLabel(Strings.Get(question.Multiple ? "Survey_ChooseMany" : "Survey_ChooseOne"), _smallFont, SystemColors.GrayText);
            Controls.Add(hint);

            var group = ++groupCounter;
            var editors = new List<CheckEdit>();
            for (var position = 0; position < question.Choices.Count; position++)
            {
                var captured = position;
                var editor = new CheckEdit();
                editor.Properties.Caption = question.Choices[position];
                // Single-answer questions become radio-style editors that share one group index.
                // Multi-answer ones stay independent checkboxes.
                if (!question.Multiple)
                {
                    editor.Properties.CheckStyle = CheckStyles.Radio;
                    editor.Properties.RadioGroupIndex = group;
                }
                // Both checking and unchecking are passed on, so the draft also sees a
                // deselection.
                editor.CheckedChanged += (sender, args) => _draft.SetChoice(question.Id, captured, ((CheckEdit)sender).Checked);
                editors.Add(editor);
                Controls.Add(editor);
            }

            return new QuestionView(prompt, hint, (top, width) =>
            {
                var current = top;
                foreach (var editor in editors)
                {
                    editor.SetBounds(Inset, current, width, OptionHeight);
                    current += OptionHeight + 2;
                }

                // One 2-pixel spacing below the last option, or top itself when there are no
                // choices.
                return current;
            });
        }

        private QuestionView BuildText(SurveyQuestion question, Label prompt)
        {
            var editor = new MemoEdit();
            editor.Properties.MaxLength = SurveyDraft.MaxTextLength;
            // editor is a fresh local on each call, so this closure needs no extra copy.
            editor.EditValueChanged += (sender, args) => _draft.SetText(question.Id, editor.Text);
            Controls.Add(editor);

            return new QuestionView(prompt, null, (top, width) =>
            {
                editor.SetBounds(Inset, top, width, TextHeight);
                return top + TextHeight;
            });
        }

        private int Measure(Label label, int width)
        {
            return LabelMeasure.Height(label, width);
        }

        private void ArrangeContent()
        {
            // Subtracts both insets and a scroll bar's width whether or not the bar is shown, with
            // a floor of 120. A 680 client width with a 17-pixel bar gives 680 - 32 - 17 = 631.
            var width = Math.Max(120, ClientSize.Width - 2 * Inset - SystemInformation.VerticalScrollBarWidth);
            // Child bounds are in scrolled display coordinates, so the current offset is applied.
            var scrollY = AutoScrollPosition.Y;
            var y = Inset + scrollY;

            // A blank intro is hidden and takes no vertical space.
            if (!string.IsNullOrWhiteSpace(_survey.Intro))
            {
                _intro.SetBounds(Inset, y, width, Measure(_intro, width));
                y = _intro.Bottom + QuestionGap;
            }

            foreach (var view in _views)
            {
                view.Prompt.SetBounds(Inset, y, width, Measure(view.Prompt, width));
                // A 4-pixel step separates the prompt, the optional hint and the editor block.
                y = view.Prompt.Bottom + 4;
                if (view.Hint != null)
                {
                    view.Hint.SetBounds(Inset, y, width, Measure(view.Hint, width));
                    y = view.Hint.Bottom + 4;
                }
                y = view.Place(y, width) + QuestionGap;
            }

            if (_survey.Questions.Any(question => question.Required))
            {
                _requiredNote.SetBounds(Inset, y, width, Measure(_requiredNote, width));
                y = _requiredNote.Bottom + 16;
            }

            // Subtracting the offset turns y back into a content height: scrolled 200 down
            // (scrollY -200), a final y of 700 gives 900. Width 0 sets no horizontal minimum.
            AutoScrollMinSize = new Size(0, y - scrollY);
        }

        /// <summary>
        /// Pairs a question's prompt and optional hint, which ArrangeContent places itself, with a
        /// Place delegate that lays out the rest from a top and width and returns its bottom.
        /// </summary>
        private sealed class QuestionView
        {
            public QuestionView(Label prompt, Label hint, Func<int, int, int> place)
            {
                Prompt = prompt;
                Hint = hint;
                Place = place;
            }

            public Label Prompt { get; }

            public Label Hint { get; }

            public Func<int, int, int> Place { get; }
        }

        /// <summary>
        /// The follow-up editors of one scale question. Either one may be null, but BuildScale only
        /// adds an entry when at least one exists.
        /// </summary>
        private sealed class FollowUp
        {
            public FollowUp(string questionId, MemoEdit comment, CheckEdit contact)
            {
                QuestionId = questionId;
                Comment = comment;
                Contact = contact;
            }

            public string QuestionId { get; }

            public MemoEdit Comment { get; }

            public CheckEdit Contact { get; }
        }
    }
}
