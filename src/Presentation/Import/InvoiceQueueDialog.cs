/*
 * A modal list of the import queue. The file being recognized is shown first, followed by the
 * queued items. Each queued row carries its `InvoiceQueueItem` in `Tag`, while the active row
 * carries none, so the active row cannot be opened. Opening a usable item stores its path in
 * `SelectedPath` and closes the dialog with OK for the caller to read. Clearing pending items asks
 * for confirmation and then rebuilds the list.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using InvoiceAI.Application.Importing;

using AppStrings = InvoiceAI.Localization.Strings;

namespace InvoiceAI.Presentation.Import
{
    internal sealed class InvoiceQueueDialog : Form
    {
        private readonly InvoiceImportQueue _queue;
        private readonly ListView _items;
        public string SelectedPath { get; private set; }

        public InvoiceQueueDialog(InvoiceImportQueue queue)
        {
            _queue = queue ?? throw new ArgumentNullException(nameof(queue));
            Text = AppStrings.Get("Queue_Title");
            Width = 900;
            Height = 430;
            MinimizeBox = false;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            _items = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                HideSelection = false
            };
            _items.Columns.Add(AppStrings.Get("Common_ColFile"), 340);
            _items.Columns.Add(AppStrings.Get("Common_ColState"), 190);
            _items.Columns.Add(AppStrings.Get("Common_ColStarted"), 150);
            _items.Columns.Add(AppStrings.Get("Common_ColCompleted"), 150);
            _items.DoubleClick += (_, __) => OpenSelected();

            // `DialogResult.None` keeps the form open on click. `OpenSelected` sets OK only when
            // an item can actually be opened.
            var open = new Button { Text = AppStrings.Get("Queue_OpenSelected"), Width = 140, DialogResult = DialogResult.None };
            open.Click += (_, __) => OpenSelected();
            var clear = new Button { Text = AppStrings.Get("Queue_ClearPending"), Width = 150 };
            clear.Click += (_, __) =>
            {
                // Any answer other than Yes leaves the queue unchanged.
                if (MessageBox.Show(this, AppStrings.Get("Queue_ClearConfirm"), AppStrings.Get("Queue_ClearTitle"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                _queue.ClearPending();
                Reload();
            };
            var close = new Button { Text = AppStrings.Get("Common_Close"), Width = 100, DialogResult = DialogResult.Cancel };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 42, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
            // With right-to-left flow, Close sits at the far right, followed by Open and then
            // Clear.
            buttons.Controls.Add(close);
            buttons.Controls.Add(open);
            buttons.Controls.Add(clear);
            // The fill-docked list is added before the bottom-docked panel. The panel therefore
            // claims its strip first, and the list does not extend under the buttons.
            Controls.Add(_items);
            Controls.Add(buttons);
            CancelButton = close;
            Reload();
        }

        private void Reload()
        {
            // `BeginUpdate` and `EndUpdate` stop the list from redrawing for every added row. The
            // `finally` block restores drawing even if reading the queue throws.
            _items.BeginUpdate();
            try
            {
                _items.Items.Clear();
                if (_queue.Active != null)
                {
                    var row = NewItem(_queue.Active);
                    // The active row keeps its file and time columns, but its state text is
                    // replaced with the active caption.
                    row.SubItems[1].Text = AppStrings.Get("Queue_ActiveStatus");
                    row.ForeColor = Color.FromArgb(60, 90, 150);
                    // A null tag makes `OpenSelected` ignore this row.
                    row.Tag = null;
                    _items.Items.Add(row);
                }

                foreach (var item in _queue.Items)
                    _items.Items.Add(NewItem(item));
            }
            finally
            {
                _items.EndUpdate();
            }
        }

        /// <summary>
        /// The sub-items follow the column order: state, then recognition start, then recognition
        /// completion.
        /// </summary>
        private static ListViewItem NewItem(InvoiceQueueItem item)
        {
            return new ListViewItem(item.FileName)
            {
                SubItems = { StatusCaption(item.Status), FormatTimestamp(item.RecognitionStartedAtUtc), FormatTimestamp(item.RecognitionCompletedAtUtc) },
                Tag = item
            };
        }

        /// <summary>
        /// A missing time shows as an empty cell. Present values are converted from their offset to
        /// the local clock.
        /// </summary>
        private static string FormatTimestamp(DateTimeOffset? value) => value.HasValue ? value.Value.LocalDateTime.ToString("dd.MM.yyyy HH:mm:ss") : "";

        private static string StatusCaption(InvoiceQueueItemStatus status)
        {
            switch (status)
            {
                case InvoiceQueueItemStatus.Recognizing: return AppStrings.Get("Queue_StatusRecognizing");
                case InvoiceQueueItemStatus.Recognized: return AppStrings.Get("Queue_StatusReady");
                case InvoiceQueueItemStatus.Failed: return AppStrings.Get("Queue_StatusFailed");
                // The default branch covers the waiting state and any status not listed above.
                default: return AppStrings.Get("Queue_StatusWaiting");
            }
        }

        private void OpenSelected()
        {
            // No selection and the active row both end up as null here.
            var item = _items.SelectedItems.Count == 0 ? null : _items.SelectedItems[0].Tag as InvoiceQueueItem;
            if (item == null) return;
            // An item still being recognized cannot be opened yet, so the dialog stays open with
            // an explanation.
            if (item.Status == InvoiceQueueItemStatus.Recognizing)
            {
                MessageBox.Show(this, AppStrings.Get("Queue_StillRecognizing"), AppStrings.Get("Queue_Title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            SelectedPath = item.Path;
            DialogResult = DialogResult.OK;
        }
    }
}
