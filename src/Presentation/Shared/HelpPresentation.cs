/*
 * Turns a day's recognition budget status into localized text and a status color, and shows the
 * localized help body in a modal window. The two static classes share no state. The budget methods
 * read only the unlimited flag, the remaining amount and the daily budget.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using InvoiceAI.Infrastructure.Backend;

namespace InvoiceAI.Presentation.Shared
{
    /// <summary>
    /// The daily recognition budget phrased as the share still remaining today, or as
    /// unlimited when there is no limit.
    /// </summary>
    internal static class MoneyBudgetPresentation
    {
        /// <summary>
        /// This method and IndicatorText differ only in their resource keys. Both fill the format
        /// with RemainingPercent.
        /// </summary>
        public static string SettingsText(OcrBudgetStatus status)
        {
            if (status.Unlimited)
                return Localization.Strings.Get("Settings_OcrBudgetUnlimited");
            return Localization.Strings.Format("Settings_OcrBudgetStatus",
                RemainingPercent(status));
        }

        public static string IndicatorText(OcrBudgetStatus status)
        {
            if (status.Unlimited)
                return Localization.Strings.Get("Import_OcrBudgetUnlimited");
            return Localization.Strings.Format("Import_OcrBudgetRemaining",
                RemainingPercent(status));
        }

        /// <summary>
        /// SeaGreen while more than 20% of the daily budget remains (or without a limit),
        /// DarkOrange once the remaining share is 20% or less, and Firebrick once nothing
        /// is left.
        /// </summary>
        public static Color TextColor(OcrBudgetStatus status)
        {
            if (status.Unlimited)
                return Color.SeaGreen;
            // A missing remaining amount counts as zero, so it yields Firebrick.
            double remaining = status.RemainingTodayUsd ?? 0;
            if (remaining <= 0)
                return Color.Firebrick;
            // For example, 3 left of 20 gives 0.15, which is DarkOrange, and 5 of 20 gives 0.25,
            // which is SeaGreen. A budget of zero or below makes the ratio 0, which is DarkOrange.
            double ratio = status.DailyBudgetUsd > 0 ? remaining / status.DailyBudgetUsd : 0;
            return ratio <= 0.2 ? Color.DarkOrange : Color.SeaGreen;
        }

        internal static int RemainingPercent(OcrBudgetStatus status)
        {
            double remaining = status.RemainingTodayUsd ?? 0;
            if (remaining <= 0 || status.DailyBudgetUsd <= 0)
                return 0;
            // Ceiling rounds up, so a tiny remainder still reads as 1% rather than 0%. For
            // example, 0.1 of 20 gives 0.5, which becomes 1. More left than budgeted is capped: 25
            // of 20 gives 125, which becomes 100.
            return (int)Math.Min(100, Math.Ceiling(remaining / status.DailyBudgetUsd * 100));
        }
    }

    internal static class PluginHelp
    {
        /// <summary>
        /// Opens the localized "Help_Body" text in a modal help window.
        /// </summary>
        public static void Show(IWin32Window owner)
        {
            using (var window = new Form())
            {
                window.Text = Localization.Strings.Get("Help_Title");
                window.Width = 820;
                window.Height = 650;
                window.MinimizeBox = false;
                window.StartPosition = FormStartPosition.CenterParent;

                // DialogResult OK ends ShowDialog when the button is clicked. AcceptButton below
                // makes Enter do the same.
                var close = new Button
                {
                    Text = Localization.Strings.Get("Common_Close"),
                    Width = 110,
                    DialogResult = System.Windows.Forms.DialogResult.OK
                };
                var buttons = new FlowLayoutPanel
                {
                    Dock = System.Windows.Forms.DockStyle.Bottom,
                    Height = 44,
                    FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft,
                    Padding = new System.Windows.Forms.Padding(6)
                };
                buttons.Controls.Add(close);

                // Docking runs from the last-added control back, so the bottom button bar takes
                // its strip first and this Fill panel gets the rest.
                window.Controls.Add(new HelpPanel(Localization.Strings.Get("Help_Body"))
                {
                    Dock = System.Windows.Forms.DockStyle.Fill
                });
                window.Controls.Add(buttons);
                window.AcceptButton = close;
                // Disposing the form after the dialog returns also disposes the help panel, its
                // fonts and its images.
                window.ShowDialog(owner);
            }
        }
    }
}
