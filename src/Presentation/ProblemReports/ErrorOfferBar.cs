/*
 * A yellow strip control, hidden at first, that offers to send a problem report after a document
 * error. Offer stores the summary, shows the bar and raises OfferingChanged. The report button
 * raises ReportRequested with the stored Summary. The × button calls Dismiss, which hides the bar,
 * clears the summary and raises OfferingChanged again. IsOffering follows Visible only through
 * these two methods.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using InvoiceAI.Localization;

namespace InvoiceAI.Presentation.ProblemReports
{
    /// <summary>
    /// Жёлтая полоса «Произошла ошибка… [Сообщить]»: после ошибки по документу предлагает
    /// отправить отчёт о проблеме. Кнопка «×» скрывает полосу.
    /// </summary>
    internal sealed class ErrorOfferBar : UserControl
    {
        /// <summary>
        /// Fixed height applied in the constructor. It is public, so code outside the control can
        /// read it.
        /// </summary>
        public const int BarHeight = 34;
        public const int TopMargin = 4;

        private readonly SimpleButton _report;
        private readonly SimpleButton _dismiss;

        /// <summary>Краткое описание последней ошибки; уходит в отчёт.</summary>
        public string Summary { get; private set; } = "";

        public ErrorOfferBar()
        {
            Height = BarHeight;
            // The bar starts hidden, and only Offer makes it visible.
            Visible = false;
            BackColor = Color.FromArgb(255, 244, 214);
            Padding = new Padding(8, 3, 8, 3);

            var text = new LabelControl();
            text.Dock = DockStyle.Fill;
            text.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
            text.Text = Strings.Get("ErrorOffer_Message");
            text.ForeColor = Color.FromArgb(102, 60, 0);
            text.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            text.Appearance.TextOptions.Trimming = DevExpress.Utils.Trimming.EllipsisWord;
            text.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;

            _report = new SimpleButton
            {
                Text = Strings.Get("ErrorOffer_Button"),
                Dock = DockStyle.Right,
                Width = 210
            };

            _dismiss = new SimpleButton
            {
                Text = "×",
                Dock = DockStyle.Right,
                Width = 30
            };
            _dismiss.ToolTip = Strings.Get("ErrorOffer_Dismiss");

            // The handler is copied to a local before the null check, so a subscriber removed
            // between the check and the call cannot cause a null call. The Summary passed is the
            // value at click time.
            _report.Click += delegate { var handler = ReportRequested; if (handler != null) handler(Summary); };
            _dismiss.Click += delegate { Dismiss(); };

            var spacer = new Panel { Dock = DockStyle.Right, Width = 6, BackColor = Color.Transparent };

            // Dock layout handles the controls added last first. So _dismiss takes the right edge,
            // the spacer and _report go to its left, and the Fill label gets what remains.
            Controls.Add(text);
            Controls.Add(_report);
            Controls.Add(spacer);
            Controls.Add(_dismiss);
        }

        /// <summary>Запрошен диалог отчёта (передаётся краткое описание ошибки).</summary>
        public event Action<string> ReportRequested;

        /// <summary>Полоса показана или скрыта.</summary>
        public event Action OfferingChanged;

        /// <summary>Полоса показана.</summary>
        public bool IsOffering { get; private set; }

        /// <summary>Показать полосу об ошибке; summary — что произошло.</summary>
        public void Offer(string summary)
        {
            // A null summary is stored as empty, so ReportRequested never passes null.
            Summary = summary ?? "";
            IsOffering = true;
            Visible = true;
            var changed = OfferingChanged;
            // Raised on every call, even if the bar was already showing, so calling Offer twice
            // notifies twice.
            if (changed != null) changed();
        }

        /// <summary>Скрыть полосу.</summary>
        public void Dismiss()
        {
            IsOffering = false;
            Visible = false;
            // Dismiss also raises OfferingChanged when the bar was already hidden.
            Summary = "";
            var changed = OfferingChanged;
            if (changed != null) changed();
        }
    }
}
