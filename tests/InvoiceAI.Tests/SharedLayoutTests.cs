/*
 * Checks the shared layout controls and two panels by building them in code, forcing a layout or
 * raising clicks, and asserting on the margins, anchors, positions, sizes and bound state that
 * result. Click reaches the protected OnClick through reflection, so a test drives the same
 * handler a user's click would. Host gives a control a parent of known width, and a test then
 * changes that width to make the child lay out again. Each test builds its own controls, so
 * nothing is shared between tests.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using InvoiceAI.Application.ProblemReports;
using InvoiceAI.Application.Surveys;
using InvoiceAI.Localization;
using InvoiceAI.Presentation.ProblemReports;
using InvoiceAI.Presentation.Shared;
using InvoiceAI.Presentation.Surveys;
using Xunit;

namespace InvoiceAI.Tests
{
    /// <summary>The plug-in's shared layout controls and two panels, running on the UI control stand-in.</summary>
    public class SharedLayoutTests
    {
        /// <summary>
        /// The wrap test depends on this text taking more lines at 200 pixels than at 900. A text
        /// short enough to fit on one line at both widths would make that test fail.
        /// </summary>
        private const string LongText = "A hint long enough to need several lines in a narrow section and fewer in a wide one.";

        /// <summary>A user's click: the control's own OnClick, as the mouse or the space bar would call it.</summary>
        private static void Click(Control control) =>
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(control, new object[] { EventArgs.Empty });

        /// <summary>
        /// Gives the child a parent whose width the test controls. Tests later set host.Width to
        /// push the child through a second layout at another width.
        /// </summary>
        private static Panel Host(Control child, int width)
        {
            // The height is fixed at 600, so only the width differs between the narrow check and
            // the wide check.
            var host = new Panel { Width = width, Height = 600 };
            host.Controls.Add(child);
            return host;
        }

        /// <summary>
        /// The CheckEdit comes with the default margin, which Add replaces with a bottom gap of 8,
        /// and it is anchored to both sides. The button comes with its own margin and is added with
        /// false. It keeps that margin and is anchored only to the left.
        /// </summary>
        [Fact]
        public void SectionAddReplacesOnlyTheDefaultMargin()
        {
            var section = new SectionPanel("Title");
            var box = section.Add(new CheckEdit { Text = "Option" });
            var button = section.Add(new SimpleButton { Margin = new Padding(0, 0, 8, 10) }, false);

            Assert.Equal(new Padding(0, 0, 0, 8), box.Margin);
            Assert.Equal(AnchorStyles.Left | AnchorStyles.Right, box.Anchor);
            Assert.Equal(new Padding(0, 0, 8, 10), button.Margin);
            Assert.Equal(AnchorStyles.Left, button.Anchor);
        }

        [Fact]
        public void SectionHeaderIsBoldAndOneAndAHalfPointLarger()
        {
            var section = new SectionPanel("Title");
            // Relies on the header being the section's first child, added before any Add or
            // AddHint call.
            var header = (LabelControl)section.Controls[0];

            Assert.True(header.Font.Bold);
            // The header is expected to be 1.5 points larger than a fresh LabelControl's default
            // size, compared to two decimal places. The hint colour is compared by ARGB because
            // Color equality also compares names.
            Assert.Equal(new LabelControl().Font.Size + 1.5f, header.Font.Size, 2);
            Assert.Equal(Color.FromArgb(110, 110, 110).ToArgb(), section.AddHint("hint").ForeColor.ToArgb());
        }

        [Fact]
        public void SectionLabelsTakeThePanelWidthAndWrapToFit()
        {
            var section = new SectionPanel("Title");
            var hint = section.AddHint(LongText);
            var host = Host(section, 200);
            // Read after hosting, so this height is the one the hint has at a width of 200.
            var narrowHeight = hint.Height;

            host.Width = 900;

            // The hint is expected to fill the section's client width, minus the section's padding
            // and the hint's own margins. Its height must then drop, because the wider line needs
            // fewer rows.
            Assert.Equal(section.ClientSize.Width - section.Padding.Horizontal - hint.Margin.Horizontal, hint.Width);
            Assert.True(hint.Height < narrowHeight);
        }

        [Fact]
        public void WrapPanelStartsANewRowWhenTheNextChildWouldPassTheRightEdge()
        {
            // Three 80-wide buttons in a 200-wide panel: two fit on a row with their margins, and
            // the third would pass the right edge.
            var buttons = Enumerable.Range(0, 3).Select(_ => new SimpleButton { Width = 80, Height = 23 }).ToArray();
            var panel = new WrapPanel { Width = 200 };
            panel.Controls.AddRange(buttons);

            // Forces the layout pass now, so the positions are final before the asserts read them.
            panel.PerformLayout();

            Assert.Equal(buttons[0].Top, buttons[1].Top);
            Assert.Equal(buttons[0].Left, buttons[2].Left);
            Assert.True(buttons[2].Top > buttons[0].Top);
            // Two rows, each expected to take the 23-pixel button height plus 6, give 2 × 29 = 58.
            Assert.Equal(2 * (23 + 6), panel.Height);
        }

        [Fact]
        public void WrapPanelSkipsHiddenChildrenAndMeasuresLabelsByTheirText()
        {
            var first = new LabelControl { Text = "First" };
            // At 150 wide, this button would push Last onto a second row if the layout counted it.
            // Last staying on First's row shows that hidden children are skipped.
            var hidden = new SimpleButton { Width = 150, Visible = false };
            var last = new LabelControl { Text = "Last" };
            var panel = new WrapPanel { Width = 200 };
            panel.Controls.AddRange(new Control[] { first, hidden, last });

            panel.PerformLayout();

            Assert.Equal(first.Top, last.Top);
            // Last is expected to start right after First's right edge, plus First's right margin
            // and Last's left margin.
            Assert.Equal(first.Right + first.Margin.Right + last.Margin.Left, last.Left);
            // GetPreferredSize(Size.Empty) gives the label's unconstrained size, so First must be
            // exactly as wide as its text.
            Assert.Equal(first.GetPreferredSize(Size.Empty).Width, first.Width);
        }

        [Fact]
        public void ResponsiveColumnsGoSideBySideFromTheTwoColumnWidthOnly()
        {
            var connection = new SectionPanel("Connection");
            var updates = new SectionPanel("Updates");
            // The two numbers, as the asserts read them, are the width from which two columns are
            // shown (1000) and the single column's maximum width (600).
            var columns = new ResponsiveColumns(new IReadOnlyList<Control>[] { new[] { connection }, new[] { updates } }, 1000, 600);
            var host = Host(columns, 1200);
            Assert.True(columns.IsWide);
            Assert.Equal(2, columns.ColumnCount);

            host.Width = 800;

            Assert.False(columns.IsWide);
            Assert.Equal(1, columns.ColumnCount);
            // In narrow mode the first child is expected to be one stacking table. Both sections
            // are moved into it rather than rebuilt, which the IsDisposed check confirms for the
            // first section.
            var stack = (TableLayoutPanel)columns.Controls[0];
            Assert.Equal(600, stack.MaximumSize.Width);
            Assert.Same(stack, connection.Parent);
            Assert.Same(stack, updates.Parent);
            Assert.False(connection.IsDisposed);
        }

        [Fact]
        public void ProblemReportCounterFollowsTheComment()
        {
            var panel = new ProblemReportPanel(ProblemReportOrigin.Button, "");
            var changes = 0;
            panel.Changed += () => changes++;
            // Single also asserts that the panel holds exactly one MemoEdit among its direct
            // children.
            var comment = panel.Controls.OfType<MemoEdit>().Single();

            // Setting Text is expected to update Comment, raise Changed exactly once and refresh
            // the counter to length over limit: "hello" gives "5 / 2000".
            comment.Text = "hello";

            Assert.Equal("hello", panel.Comment);
            Assert.Equal(1, changes);
            Assert.Contains(panel.Controls.OfType<Label>(), label => label.Text == "5 / 2000");
            Assert.Equal(2000, comment.MaxLength);
        }

        [Fact]
        public void ProblemReportUnticksTheScreenshotWhenNoneCanBeTaken()
        {
            // The capture function returns null, so ticking the screenshot box is expected to
            // fail.
            var panel = new ProblemReportPanel(ProblemReportOrigin.Button, "", () => null);
            // The box is found by its localised caption, so the test follows whatever wording
            // Strings returns for that key.
            var screenshot = panel.Controls.OfType<CheckEdit>().Single(box => box.Text == Strings.Get("Report_IncludeScreenshot"));

            Click(screenshot);

            // The box must untick itself, IncludeScreenshot must stay false, and the failure label
            // must appear.
            Assert.False(screenshot.Checked);
            Assert.False(panel.IncludeScreenshot);
            Assert.Contains(panel.Controls.OfType<Label>(), label => label.Text == Strings.Get("Report_ScreenshotFailed"));
        }

        [Fact]
        public void SurveyScaleKeepsOneScoreThatCanBeChangedButNotCleared()
        {
            var question = new SurveyQuestion("nps", SurveyQuestionKind.Nps, "How likely?", true, null, false, allowComment: true);
            var survey = new SurveyDefinition("s", "Survey", "", null, new[] { question });
            var draft = new SurveyDraft(survey);
            var panel = new SurveyPanel(survey, draft);
            // Buttons are indexed from zero and each index is the score, so scale[7] means score
            // 7.
            var scale = panel.Controls.OfType<CheckButton>().ToList();
            var comment = panel.Controls.OfType<MemoEdit>().Single();
            Assert.False(comment.Enabled);

            // Clicking 7 then 9 moves the single score to 9. Clicking 9 a second time must not
            // clear it.
            Click(scale[7]);
            Click(scale[9]);
            Click(scale[9]);

            Assert.Equal(9, draft.ScoreOf("nps"));
            // Pairs each button with its index as the score and keeps the checked ones. The
            // expected [9] means exactly one checked button, at index 9.
            Assert.Equal(new[] { 9 }, scale.Select((button, score) => (button, score)).Where(pair => pair.button.Checked).Select(pair => pair.score));
            // The comment box starts disabled and is expected to turn on once a score exists.
            Assert.True(comment.Enabled);
        }

        [Fact]
        public void SurveySingleChoiceKeepsOnlyTheLastOption()
        {
            var question = new SurveyQuestion("pick", SurveyQuestionKind.Choice, "Which?", false, new[] { "a", "b", "c" }, false);
            var survey = new SurveyDefinition("s", "Survey", "", null, new[] { question });
            var draft = new SurveyDraft(survey);
            var panel = new SurveyPanel(survey, draft);
            var options = panel.Controls.OfType<CheckEdit>().ToList();

            // Clicking option a and then c leaves only c. The draft holds index 2, and only the
            // third box stays checked.
            Click(options[0]);
            Click(options[2]);

            Assert.Equal(new[] { 2 }, draft.ChoicesOf("pick"));
            Assert.Equal(new[] { false, false, true }, options.Select(option => option.Checked));
        }
    }
}
