/*
 * A modal dialog that lists invoice history entries from the store, filters them by text, status
 * and upload date, previews the selected one and hands the chosen document back to the caller.
 * Each change to a filter control calls LoadEntries, which rebuilds the list. Each change of
 * selection calls LoadSelectedPreview, which loads the full document and then either shows the
 * image or enables the PDF button. The Open and Rerun actions close the dialog with OK only once a
 * document has loaded. The caller then reads SelectedDocument and RerunRecognition.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using InvoiceAI.Application;
using InvoiceAI.Infrastructure.History;
using InvoiceAI.Localization;

namespace InvoiceAI.Presentation.Import
{
    internal sealed class InvoiceHistoryDialog : Form
    {
        private readonly InvoiceHistoryStore _history;
        private readonly ListView _list;
        private readonly PictureBox _preview;
        private readonly Label _details;
        private readonly TextBox _search;
        private readonly ComboBox _status;
        private readonly DateTimePicker _from;
        private readonly DateTimePicker _to;
        private readonly Button _openPdf;

        /// <summary>
        /// Holds the document loaded for the current row. It is reset to null on every selection
        /// change and stays null if LoadDocument throws, which makes Open and Rerun do nothing.
        /// </summary>
        private InvoiceHistoryDocument? _selectedDocument;

        public InvoiceHistoryDocument? SelectedDocument => _selectedDocument;
        /// <summary>
        /// This is true only when the dialog was closed through the rerun button. It is set
        /// together with DialogResult.OK in OpenSelected.
        /// </summary>
        public bool RerunRecognition { get; private set; }

        public InvoiceHistoryDialog(InvoiceHistoryStore history)
        {
            _history = history ?? throw new ArgumentNullException(nameof(history));
            Text = InvoiceAI.Localization.Strings.Get("History_Title");
            Width = 1080;
            Height = 660;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;

            // HideSelection is false, so the highlighted row stays visible while focus is in the
            // filter bar.
            _list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
            _list.Columns.Add(InvoiceAI.Localization.Strings.Get("Common_ColDate"), 140);
            _list.Columns.Add(InvoiceAI.Localization.Strings.Get("Common_ColFile"), 240);
            _list.Columns.Add(InvoiceAI.Localization.Strings.Get("Common_ColStatus"), 130);
            _list.Columns.Add(InvoiceAI.Localization.Strings.Get("Common_ColInvoiceNumber"), 130);
            _list.Columns.Add(InvoiceAI.Localization.Strings.Get("Common_ColStarted"), 140);
            _list.Columns.Add(InvoiceAI.Localization.Strings.Get("Common_ColCompleted"), 140);
            // Double-clicking a row behaves like the Open button, so it also needs a loaded
            // document before the dialog closes.
            _list.SelectedIndexChanged += (_, _) => LoadSelectedPreview();
            _list.DoubleClick += (_, _) => OpenSelected(false);
            _preview = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(48, 48, 48) };
            _details = new Label { Dock = DockStyle.Bottom, Height = 58, Padding = new Padding(8), AutoEllipsis = true };
            var previewPanel = new Panel { Dock = DockStyle.Fill };
            previewPanel.Controls.Add(_preview);
            previewPanel.Controls.Add(_details);

            var split = new SplitContainer { Dock = DockStyle.Fill };
            split.Panel1.Controls.Add(_list);
            split.Panel2.Controls.Add(previewPanel);

            _search = new TextBox { Width = 220 };
            _search.TextChanged += (_, _) => LoadEntries();
            _status = new ComboBox { Width = 120, DropDownStyle = ComboBoxStyle.DropDownList };
            // The position of each item is the index that MatchesStatus switches on: 0 means all,
            // and 1 to 6 are specific states. Reordering these items requires the same change in
            // that switch.
            _status.Items.AddRange(new object[] { InvoiceAI.Localization.Strings.Get("History_FilterAll"), InvoiceAI.Localization.Strings.Get("History_StatusUploaded"), InvoiceAI.Localization.Strings.Get("History_StatusRecognizing"), InvoiceAI.Localization.Strings.Get("History_StatusRecognized"), InvoiceAI.Localization.Strings.Get("History_StatusDraft"), InvoiceAI.Localization.Strings.Get("History_StatusPosted"), InvoiceAI.Localization.Strings.Get("History_StatusFailed") });
            _status.SelectedIndex = 0;
            _status.SelectedIndexChanged += (_, _) => LoadEntries();
            // The check box starts unchecked, so neither date bound applies until the user ticks
            // it. MatchesFilters tests Checked before it compares dates.
            _from = new DateTimePicker { Width = 125, Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false };
            _to = new DateTimePicker { Width = 125, Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false };
            _from.ValueChanged += (_, _) => LoadEntries();
            _to.ValueChanged += (_, _) => LoadEntries();

            var filters = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 38, WrapContents = false, Padding = new Padding(6) };
            filters.Controls.Add(new Label { Text = InvoiceAI.Localization.Strings.Get("Common_SearchLabel"), AutoSize = true, Padding = new Padding(0, 6, 3, 0) });
            filters.Controls.Add(_search);
            filters.Controls.Add(_status);
            filters.Controls.Add(new Label { Text = InvoiceAI.Localization.Strings.Get("Common_FromLabel"), AutoSize = true, Padding = new Padding(8, 6, 3, 0) });
            filters.Controls.Add(_from);
            filters.Controls.Add(new Label { Text = InvoiceAI.Localization.Strings.Get("Common_ToLabel"), AutoSize = true, Padding = new Padding(8, 6, 3, 0) });
            filters.Controls.Add(_to);

            // DialogResult.None keeps a click from closing the form on its own. OpenSelected
            // decides whether the dialog closes.
            var open = new Button { Text = InvoiceAI.Localization.Strings.Get("Common_Open"), Width = 110, DialogResult = DialogResult.None };
            open.Click += (_, _) => OpenSelected(false);
            var rerun = new Button { Text = InvoiceAI.Localization.Strings.Get("History_RerunRecognition"), Width = 150, DialogResult = DialogResult.None };
            rerun.Click += (_, _) => OpenSelected(true);
            _openPdf = new Button { Text = InvoiceAI.Localization.Strings.Get("History_OpenPdf"), Width = 120, Enabled = false };
            _openPdf.Click += (_, _) => OpenSelectedPdf();
            // The Close button carries Cancel and is also the CancelButton, so both a click and
            // Esc dismiss the dialog without a selection.
            var close = new Button { Text = InvoiceAI.Localization.Strings.Get("Common_Close"), Width = 110, DialogResult = DialogResult.Cancel };
            // With right-to-left flow, the first control added sits rightmost. The buttons
            // therefore read Open, Open PDF, Rerun, Close from left to right.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 42, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
            buttons.Controls.Add(close);
            buttons.Controls.Add(rerun);
            buttons.Controls.Add(_openPdf);
            buttons.Controls.Add(open);

            // The Fill container is added before the Top and Bottom panels so that it takes only
            // the space those docked panels leave.
            Controls.Add(split);
            Controls.Add(filters);
            Controls.Add(buttons);
            AcceptButton = open;
            CancelButton = close;
            // The splitter is placed once the form is shown and its width is final, giving about
            // 55% to the list. For example, a width of 1064 gives 1064 * 55 / 100 = 585.
            Shown += (_, _) => split.SplitterDistance = split.Width * 55 / 100;
            // This populates the list at construction. If any entry matches, the first row is
            // selected, which also triggers the first preview.
            LoadEntries();
        }

        protected override void Dispose(bool disposing)
        {
            // The bitmap in the preview is created by this dialog in LoadSelectedPreview, so the
            // dialog releases it here.
            if (disposing) _preview.Image?.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Re-reads the whole store and applies the filters on every filter change, including each
        /// keystroke in the search box. BeginUpdate and EndUpdate suppress redraw while the rows
        /// are rebuilt, and the finally block runs EndUpdate even when listing fails.
        /// </summary>
        private void LoadEntries()
        {
            _list.BeginUpdate();
            try
            {
                _list.Items.Clear();
                foreach (var entry in _history.List().Where(MatchesFilters))
                {
                    var item = new ListViewItem(entry.UploadedAt.LocalDateTime.ToString("dd.MM.yyyy HH:mm"));
                    item.SubItems.Add(entry.FileName); item.SubItems.Add(StatusCaption(entry.Status, entry.Posted));
                    item.SubItems.Add(entry.Invoice?.InvoiceNumber ?? ""); item.SubItems.Add(FormatTimestamp(entry.RecognitionStartedAt));
                    // The entry is kept in Tag so that LoadSelectedPreview can recover it from the
                    // selected row without another lookup.
                    item.SubItems.Add(FormatTimestamp(entry.RecognitionCompletedAt)); item.Tag = entry; _list.Items.Add(item);
                }
                if (_list.Items.Count > 0) _list.Items[0].Selected = true;
            }
            catch (Exception ex)
            {
                // A failure while listing is reported in the details label rather than thrown.
                // Rows added before the failure stay in the list.
                _details.Text = InvoiceAI.Localization.Strings.Format("History_LoadEntriesFailed", InvoiceAI.Application.UserFacingError.Describe(ex, InvoiceAI.Localization.Strings.Get("History_LoadEntriesFailedFallback")));
            }
            finally { _list.EndUpdate(); }
        }

        private void LoadSelectedPreview()
        {
            // State is reset first so that a failed or empty selection never leaves a stale image,
            // document or enabled PDF button behind.
            _preview.Image?.Dispose(); _preview.Image = null; _selectedDocument = null; _openPdf.Enabled = false;
            var entry = _list.SelectedItems.Count == 0 ? null : _list.SelectedItems[0].Tag as InvoiceHistoryEntry; if (entry is null) return;
            try
            {
                // This loads the stored media for the entry. If it throws, the catch below reports
                // it and _selectedDocument stays null.
                _selectedDocument = _history.LoadDocument(entry.Id);
                _details.Text = BuildDetails(entry);
                // For non-image types only a hint is shown. The PDF button is enabled only for an
                // exact application/pdf type, so other types get text alone.
                if (!entry.MimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                {
                    _details.Text += Environment.NewLine + InvoiceAI.Localization.Strings.Get("History_OpenPdfHint");
                    _openPdf.Enabled = string.Equals(entry.MimeType, "application/pdf", StringComparison.OrdinalIgnoreCase);
                    return;
                }
                // The decoded image is copied into a new Bitmap because Image.FromStream needs its
                // stream kept open, and this stream is disposed at the end of the block. If
                // decoding fails, the document stays selected, so Open still works while the
                // details show the error.
                using var stream = new MemoryStream(_selectedDocument.Media); using var image = Image.FromStream(stream); _preview.Image = new Bitmap(image);
            }
            catch (Exception ex) { _details.Text = InvoiceAI.Localization.Strings.Format("History_FailedToOpenFile", UserFacingError.Describe(ex, InvoiceAI.Localization.Strings.Get("History_FileUnavailableFallback"))); }
        }

        /// <summary>
        /// The status, the date bounds and the text query must all pass. Dates are compared as
        /// local calendar days, inclusive. For example, with From set to 05.03, an upload at 05.03
        /// 23:50 local time is kept.
        /// </summary>
        private bool MatchesFilters(InvoiceHistoryEntry entry)
        {
            if (_status.SelectedIndex > 0 && !MatchesStatus(entry, _status.SelectedIndex)) return false;
            if (_from.Checked && entry.UploadedAt.LocalDateTime.Date < _from.Value.Date) return false;
            if (_to.Checked && entry.UploadedAt.LocalDateTime.Date > _to.Value.Date) return false;
            // The trimmed query matches as a case-insensitive substring of the file name, the
            // supplier or the invoice number. An empty query lets every entry through.
            var query = _search.Text.Trim();
            return string.IsNullOrEmpty(query) || Contains(entry.FileName, query) || Contains(entry.Invoice?.Supplier, query) || Contains(entry.Invoice?.InvoiceNumber, query);
        }

        /// <summary>
        /// The Saved status is split by the Posted flag: index 4 keeps drafts and index 5 keeps
        /// posted entries. Any index outside 1 to 6 matches everything.
        /// </summary>
        private static bool MatchesStatus(InvoiceHistoryEntry entry, int index) => index switch {
            1 => entry.Status == InvoiceHistoryStatus.Uploaded,
            2 => entry.Status == InvoiceHistoryStatus.Recognizing,
            3 => entry.Status == InvoiceHistoryStatus.Recognized,
            4 => entry.Status == InvoiceHistoryStatus.Saved && !entry.Posted,
            5 => entry.Status == InvoiceHistoryStatus.Saved && entry.Posted,
            6 => entry.Status == InvoiceHistoryStatus.Failed,
            _ => true
        };
        /// <summary>
        /// A null or whitespace field never matches, so entries without invoice data can only be
        /// found by file name.
        /// </summary>
        private static bool Contains(string? value, string query) => !string.IsNullOrWhiteSpace(value) && value!.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
        /// <summary>
        /// This does nothing until a document has loaded. Setting DialogResult to OK closes the
        /// modal dialog with the rerun choice recorded.
        /// </summary>
        private void OpenSelected(bool rerun) { if (_selectedDocument is null) return; RerunRecognition = rerun; DialogResult = DialogResult.OK; }
        private void OpenSelectedPdf()
        {
            // The media type is checked again against the loaded document's own entry, not the
            // list row, before the bytes are handed to the launcher.
            if (_selectedDocument is null || !string.Equals(_selectedDocument.Entry.MimeType, "application/pdf", StringComparison.OrdinalIgnoreCase))
                return;
            try
            {
                DocumentPreviewLauncher.OpenPdf(_selectedDocument.Media, _selectedDocument.Entry.FileName);
            }
            catch (Exception)
            {
                // Any launch failure becomes a warning box, so the dialog stays open and usable.
                MessageBox.Show(this, InvoiceAI.Localization.Strings.Get("History_PdfOpenFailed"), "Invoice AI", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        /// <summary>
        /// A Saved status is captioned as posted or as a created draft according to the flag. Any
        /// unlisted status falls back to the Uploaded caption.
        /// </summary>
        private static string StatusCaption(InvoiceHistoryStatus status, bool posted) => status switch { InvoiceHistoryStatus.Uploaded => InvoiceAI.Localization.Strings.Get("History_StatusUploaded"), InvoiceHistoryStatus.Recognizing => InvoiceAI.Localization.Strings.Get("History_StatusRecognizing"), InvoiceHistoryStatus.Recognized => InvoiceAI.Localization.Strings.Get("History_StatusRecognized"), InvoiceHistoryStatus.Saved => InvoiceAI.Localization.Strings.Get(posted ? "History_StatusPosted" : "History_StatusDraftCreated"), InvoiceHistoryStatus.Failed => InvoiceAI.Localization.Strings.Get("History_StatusFailed"), _ => InvoiceAI.Localization.Strings.Get("History_StatusUploaded") };
        /// <summary>
        /// This always starts with the file label. It adds a line when a Syrve document id is
        /// present, and a warning line built from the stored error when that error is not blank.
        /// </summary>
        private static string BuildDetails(InvoiceHistoryEntry entry) { var text = InvoiceAI.Localization.Strings.Format("History_FileLabel", entry.FileName); if (entry.SyrveDocumentId.HasValue) text += Environment.NewLine + InvoiceAI.Localization.Strings.Get("History_CreatedInSyrve"); if (!string.IsNullOrWhiteSpace(entry.Error)) text += Environment.NewLine + InvoiceAI.Localization.Strings.Format("Common_WarningPrefix", UserFacingError.Describe(entry.Error, InvoiceAI.Localization.Strings.Get("History_CheckInSyrveFallback"))); return text; }
        /// <summary>
        /// A missing timestamp becomes an empty cell. Present timestamps are shown in local time
        /// with seconds, unlike the date column.
        /// </summary>
        private static string FormatTimestamp(DateTimeOffset? value) => value?.LocalDateTime.ToString("dd.MM.yyyy HH:mm:ss") ?? "";
    }
}
