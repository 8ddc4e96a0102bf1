/*
 * Builds the import screen: the constructor creates the header editors, toolbar buttons, line
 * grid, warnings box and preview, wires their events to handlers in other parts of this partial
 * class, starts background timers, and registers cleanup for disposal. Parsed invoice lines live
 * in the _lines binding list, which is the grid's data source, so grid edits act on those same
 * objects. Company settings are loaded before any control is built because they set the initial
 * "post immediately" state. Work that needs a window handle is posted once the handle exists, and
 * the Disposed handler releases the timers, subscriptions and owned services.
 */
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Columns;
using InvoiceAI.Application.Feedback;
using InvoiceAI.Application.Importing;
using InvoiceAI.Application.Matching;
using InvoiceAI.Application.Recognition;
using InvoiceAI.Application.Reconciliation;
using InvoiceAI.Domain;
using InvoiceAI.Infrastructure.Licensing;
using InvoiceAI.Infrastructure.Syrve;
using InvoiceAI.Infrastructure.Settings;
using InvoiceAI.Infrastructure.Feedback;
using InvoiceAI.Localization;
using Resto.Data;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace InvoiceAI.Presentation.Import
{
    public sealed partial class InvoiceImportControl : UserControl, IDiscountPromptView
    {
        /// <summary>
        /// Keyed by string, so each key maps to at most one catalog container.
        /// </summary>
        private readonly Dictionary<string, CatalogContainer> _packageChoices = new Dictionary<string, CatalogContainer>();
        /// <summary>
        /// Starts as an empty list rather than null, so code that reads units before they are
        /// loaded sees zero entries.
        /// </summary>
        private IReadOnlyList<MeasureUnit> _measureUnits = new List<MeasureUnit>();
        /// <summary>
        /// Holds string snapshots pushed by PushUndoSnapshot whenever a grid cell starts changing;
        /// the undo button starts disabled.
        /// </summary>
        private readonly List<string> _undoStack = new List<string>();
        /// <summary>
        /// A BindingList raises list-change notifications, so the grid bound to it refreshes when
        /// lines are added or removed.
        /// </summary>
        private readonly BindingList<ParsedLine> _lines = new BindingList<ParsedLine>();
        private readonly InvoiceResultMapper _resultMapper = new InvoiceResultMapper();
        private readonly IProductCatalog _productCatalog = new SyrveProductCatalog();
        private readonly ISyrveReferenceCatalog _referenceCatalog = new SyrveReferenceCatalog();
        private readonly SyrveProductCreator _productCreator = new SyrveProductCreator();
        private readonly InvoiceDraftBuilder _draftBuilder = new InvoiceDraftBuilder();
        private readonly NomenclatureMatcher _matcher = new NomenclatureMatcher();
        private readonly Dictionary<string, CatalogProduct> _productChoices = new Dictionary<string, CatalogProduct>();
        /// <summary>
        /// The tracker gets its clock as a delegate returning UTC time, not a fixed timestamp.
        /// </summary>
        private readonly SessionTracker _session = new SessionTracker(() => DateTime.UtcNow);
        /// <summary>
        /// Ticks every 5000 ms, which is 5 seconds, and each tick calls CountActiveTime.
        /// </summary>
        private readonly Timer _activityTimer = new Timer { Interval = 5000 };
        private DateTime _lastActivityTick = DateTime.UtcNow;
        private readonly List<Guid> _shownRanking = new List<Guid>();
        /// <summary>
        /// Cancelled and then disposed in the Disposed handler, in that order.
        /// </summary>
        private readonly CancellationTokenSource _prefetchCancellation = new CancellationTokenSource();
        /// <summary>
        /// All three references start as null until they are loaded.
        /// </summary>
        private SyrveReferences _references = new SyrveReferences(null, null, null);
        /// <summary>
        /// Starts as true and keeps that value until the license state is refreshed.
        /// </summary>
        private bool _licenseAllowsOcr = true;
        private readonly InvoiceAI.Application.Notices.NoticeAnnouncer _noticeAnnouncer =
            new InvoiceAI.Application.Notices.NoticeAnnouncer();
        private CatalogProductTypes _loadedProductTypes = CatalogProductTypes.Goods;
        private readonly DevExpress.XtraEditors.SimpleButton _moreButton =
            new DevExpress.XtraEditors.SimpleButton { Text = Strings.Get("Import_MoreButton") };
        private readonly DevExpress.XtraEditors.SimpleButton _toolsButton =
            new DevExpress.XtraEditors.SimpleButton { Text = Strings.Get("Import_ToolsButton") };
        /// <summary>
        /// Given an anchor rectangle, returns the working area of the screen that contains it; the
        /// field is not readonly, so another lookup can be assigned.
        /// </summary>
        private Func<Rectangle, Rectangle> _workingAreaOf = anchor => Screen.FromRectangle(anchor).WorkingArea;
        private readonly List<InvoiceAI.Presentation.Shared.FramePanel> _frames =
            new List<InvoiceAI.Presentation.Shared.FramePanel>();
        private readonly InvoiceAI.Presentation.ProblemReports.ErrorOfferBar _errorOffer =
            new InvoiceAI.Presentation.ProblemReports.ErrorOfferBar();

        /// <summary>
        /// The control keeps the reconciliation it is given and disposes it together with itself.
        /// </summary>
        internal InvoiceImportControl(CompanyReconciliation reconciliation, IIncomingInvoiceGateway invoiceGateway)
        {
            _reconciliation = reconciliation;
            _invoiceGateway = invoiceGateway;
            // The discount controller receives this control as its IDiscountPromptView.
            _discountController = new DocumentDiscountController(this);
            // The matcher profile is applied before any matching can run.
            MatcherProfile.Apply(_matcher);
            // The settings returned here are read again further down to set the initial checked
            // state of the post-immediately box.
            var settings = ApplyCompanyScope(CurrentCompany.Id);
            _filePath = new DevExpress.XtraEditors.TextEdit { Width = 380 };
            _filePath.Properties.ReadOnly = true;
            _selectButton = new DevExpress.XtraEditors.SimpleButton { Text = Strings.Get("Import_ChooseFileButton"), Width = 125 };
            _selectButton.Click += (s, e) => SelectFile();
            _clearCurrentButton = new DevExpress.XtraEditors.SimpleButton
            { Text = Strings.Get("Import_ClearCurrentButton"), Width = 135, Enabled = false };
            _clearCurrentButton.Click += (s, e) => ClearCurrentInvoice();
            _openPdfButton = new DevExpress.XtraEditors.SimpleButton
            { Text = Strings.Get("History_OpenPdf"), Width = 115, Enabled = false, Visible = false };
            _openPdfButton.Click += (s, e) => OpenCurrentPdf();
            _recognizeButton = new DevExpress.XtraEditors.SimpleButton { Text = Strings.Get("Import_RecognizeButton"), Width = 120, Enabled = false };
            // The handler awaits the recognition call, so the Click event returns as soon as
            // RecognizeAsync first yields.
            _recognizeButton.Click += async (s, e) => await RecognizeAsync();
            _reloadCatalogButton = new DevExpress.XtraEditors.SimpleButton { Text = Strings.Get("Import_ReloadCatalogButton"), Width = 175 };
            _reloadCatalogButton.Click += (s, e) => LoadCatalog();
            _createSupplierButton = new DevExpress.XtraEditors.SimpleButton
            { Text = Strings.Get("Import_CreateSupplierButton"), Width = 130 };
            _createSupplierButton.Click += async (s, e) => await CreateSupplierAsync();
            _createSupplierButton.Visible = false;
            _historyButton = new DevExpress.XtraEditors.SimpleButton { Text = Strings.Get("Import_HistoryButton"), Width = 100 };
            _historyButton.Click += (s, e) => ShowHistory();
            // The caption is formatted with a count of 0, and the button stays hidden until
            // something shows it.
            _queueButton = new DevExpress.XtraEditors.SimpleButton
            { Text = Strings.Format("Import_QueueButtonFormat", 0), Width = 100 };
            _queueButton.Click += (s, e) => ShowQueue();
            _queueButton.Visible = false;
            _ocrBudgetIndicator = new DevExpress.XtraEditors.LabelControl
            { AutoSize = true, Margin = new Padding(10, 13, 0, 0) };
            // 180000 ms is 3 minutes; the tick starts the refresh and does not await it.
            _ocrBudgetRefreshTimer = new Timer { Interval = 180000 };
            _ocrBudgetRefreshTimer.Tick += (s, e) => RefreshOcrBudgetIndicatorAsync();
            _ocrBudgetRefreshTimer.Start();
            _updateNotice = new DevExpress.XtraEditors.LabelControl
            {
                AutoSize = true,
                Margin = new Padding(10, 13, 0, 0),
                ForeColor = Color.DarkOrange
            };
            // 14400000 ms is 4 hours between plugin update checks; the task is started and not
            // awaited.
            _pluginUpdateTimer = new Timer { Interval = 14400000 };
            _pluginUpdateTimer.Tick += (s, e) => CheckAndApplyPluginUpdateAsync();
            _pluginUpdateTimer.Start();
            _helpButton = new DevExpress.XtraEditors.SimpleButton { Text = Strings.Get("Import_HelpButton"), Width = 100 };
            _helpButton.Click += (s, e) => ShowInstructions();
            // Of these header edits, the totals without VAT, total amount and VAT amount are
            // read-only, while excise stays editable.
            _invoiceNumber = CreateHeaderEdit(110);
            _invoiceDate = new DevExpress.XtraEditors.DateEdit { Width = 115, Margin = new Padding(0, 2, 7, 0) };
            _dueDate = new DevExpress.XtraEditors.DateEdit { Width = 115, Margin = new Padding(0, 2, 7, 0) };
            _supplier = CreateHeaderEdit(210);
            _currency = CreateHeaderEdit(56);
            _totalWithoutVat = CreateHeaderEdit(100, readOnly: true);
            _totalAmount = CreateHeaderEdit(100, readOnly: true);
            _vatAmount = CreateHeaderEdit(100, readOnly: true);
            _exciseAmount = CreateHeaderEdit(80);
            // Supplier, store and conception are combo boxes with the Standard text style, so the
            // user can type as well as pick.
            _syrveSupplier = CreateSelectionEdit(250);
            _headerStore = CreateSelectionEdit(210);
            _conception = CreateSelectionEdit(160);
            // Single-store mode is on by default; each toggle calls ApplyStoreMode, and the
            // apply-store button starts hidden.
            _singleStore = new DevExpress.XtraEditors.CheckEdit
            {
                Text = Strings.Get("Import_SingleStoreLabel"),
                Checked = true,
                Width = 190,
                Margin = new Padding(0, 2, 8, 0)
            };
            _singleStore.CheckedChanged += (s, e) => ApplyStoreMode();
            _applyStoreButton = AutoButton(Strings.Get("Import_ApplyStoreButton"));
            _applyStoreButton.Click += (s, e) => ApplyHeaderStore();
            _applyStoreButton.Visible = false;
            _supplierMatchCaption = new DevExpress.XtraEditors.LabelControl
            {
                AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None,
                Margin = new Padding(4, 7, 10, 0)
            };
            _supplierMatchCaption.Appearance.ForeColor = Color.FromArgb(120, 120, 120);
            _searchProductButton = AutoButton(Strings.Get("Import_SearchProductButton"));
            _searchProductButton.Dock = DockStyle.Right;
            _searchProductButton.Enabled = false;
            _searchProductButton.Click += (s, e) => SearchProductForFocusedLine();
            _togglePreviewButton = AutoButton(Strings.Get("Import_HidePreviewButton"));
            _togglePreviewButton.Click += (s, e) => TogglePreviewPanel();
            _confirmMatchesButton = AutoButton(Strings.Get("Import_ConfirmMatchesButton"));
            // Confirmation covers the selected lines, or every line when nothing is selected.
            _confirmMatchesButton.Click += (s, e) => ConfirmMatches(LinesForBulkAction());
            _undoButton = AutoButton(Strings.Get("Import_UndoButton"));
            _undoButton.Click += (s, e) => Undo();
            _undoButton.Enabled = false;
            _addLineButton = AutoButton(Strings.Get("Import_AddLineButton"));
            _addLineButton.Click += (s, e) => AddManualLine();
            _deleteLinesButton = AutoButton(Strings.Get("Import_DeleteLinesButton"));
            _deleteLinesButton.Click += (s, e) => DeleteSelectedLines();
            _deleteLinesButton.Enabled = false;
            // The initial checked state comes from the company settings loaded above, and every
            // toggle saves the new preference.
            _postImmediately = new DevExpress.XtraEditors.CheckEdit
            {
                Text = Strings.Get("Import_PostImmediatelyLabel"),
                Width = 95,
                Dock = DockStyle.Right,
                Checked = settings.AutoPostEnabled
            };
            _postImmediately.CheckedChanged += (s, e) => SaveAutoPostPreference(_postImmediately.Checked);
            _applyDocumentDiscountButton = new DevExpress.XtraEditors.SimpleButton
            {
                Text = Strings.Get("Import_DistributeDiscountButton"),
                Width = 165,
                Dock = DockStyle.Right,
                Enabled = false
            };
            _applyDocumentDiscountButton.Click += (s, e) => ApplyDocumentDiscount(false);
            // Created disabled and hidden, so it shows only after other code changes both flags.
            _applyDocumentDiscountButton.Visible = false;
            _saveDraftButton = new DevExpress.XtraEditors.SimpleButton
            {
                Text = Strings.Get("Import_SendInvoiceButton"),
                Width = 160,
                Dock = DockStyle.Right,
                Enabled = false
            };
            _saveDraftButton.Click += (s, e) => SaveIncomingInvoiceAsync();
            _createProductButton = new DevExpress.XtraEditors.SimpleButton
            {
                Text = Strings.Get("Import_CreateProductButton"),
                Width = 100,
                Dock = DockStyle.Right,
                Enabled = false
            };
            _createProductButton.Click += (s, e) => CreateProductForFocusedLine();
            _createSelectedProductsButton = new DevExpress.XtraEditors.SimpleButton
            {
                Text = Strings.Get("Import_CreateSelectedButton"),
                Width = 145,
                Dock = DockStyle.Right,
                Enabled = false
            };
            _createSelectedProductsButton.Click += (s, e) => CreateProductsForSelectedLines();
            // Each header field re-runs UpdateInvoiceHeader on change; an excise change also
            // attempts automatic excise allocation afterwards.
            _invoiceNumber.EditValueChanged += (s, e) => UpdateInvoiceHeader();
            _invoiceDate.EditValueChanged += (s, e) => UpdateInvoiceHeader();
            _dueDate.EditValueChanged += (s, e) => UpdateInvoiceHeader();
            _supplier.EditValueChanged += (s, e) => UpdateInvoiceHeader();
            _currency.EditValueChanged += (s, e) => UpdateInvoiceHeader();
            _exciseAmount.EditValueChanged += (s, e) => { UpdateInvoiceHeader(); TryAutoAllocateExcise(); };
            // A supplier change first runs OnSyrveSupplierChanged and then refreshes the supplier
            // actions, in that order.
            _syrveSupplier.EditValueChanged += (s, e) => { OnSyrveSupplierChanged(); UpdateSupplierActions(); };
            // Store and conception changes only mark the invoice as changed and do not rebuild the
            // header.
            _headerStore.EditValueChanged += (s, e) => MarkInvoiceChanged();
            _conception.EditValueChanged += (s, e) => MarkInvoiceChanged();
            // The grid's data source is _lines itself, so edits in cells write to the ParsedLine
            // objects in that list.
            _itemsGrid = new DevExpress.XtraGrid.GridControl { Dock = DockStyle.Fill, DataSource = _lines };
            _itemsView = new GridView(_itemsGrid);
            _itemsGrid.MainView = _itemsView;
            _storeEditor = new RepositoryItemComboBox { TextEditStyle = TextEditStyles.Standard };
            _productEditor = new RepositoryItemComboBox { TextEditStyle = TextEditStyles.Standard };
            _packageEditor = new RepositoryItemComboBox { TextEditStyle = TextEditStyles.Standard };
            _unitEditor = new RepositoryItemComboBox { TextEditStyle = TextEditStyles.Standard };
            // The four combo editors are registered with the grid before ConfigureItemGrid runs.
            _itemsGrid.RepositoryItems.AddRange(new RepositoryItem[] { _storeEditor, _productEditor, _packageEditor, _unitEditor });
            ConfigureItemGrid();
            _itemsView.ShowingEditor += OnShowingEditor;
            // CellValueChanging fires before the new value is committed, so the snapshot holds the
            // state from before the edit.
            _itemsView.CellValueChanging += (s, e) => PushUndoSnapshot();
            _itemsView.CellValueChanged += OnItemValueChanged;
            _itemsView.FocusedRowChanged += (s, e) => UpdateCreateProductAvailability();
            // Two SelectionChanged handlers run in subscription order: the selection is restricted
            // to one column first, and product-creation availability is recalculated after that.
            _itemsView.SelectionChanged += (s, e) => EnforceSingleColumnCellSelection();
            _itemsView.SelectionChanged += (s, e) => UpdateCreateProductAvailability();
            _warnings = new DevExpress.XtraEditors.MemoEdit { Dock = DockStyle.Fill };
            _warnings.Properties.ReadOnly = true;
            _warnings.Properties.WordWrap = true;
            _warnings.Visible = false;
            // The warnings box is visible only while it holds text; setting empty text hides it
            // again.
            _warnings.TextChanged += (s, e) => _warnings.Visible = _warnings.Text.Length > 0;
            _preview = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(48, 48, 48) };
            _previewHint = new DevExpress.XtraEditors.LabelControl
            {
                Dock = DockStyle.Fill,
                AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal,
                Text = Strings.Get("Import_PreviewHint")
            };
            _previewHint.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            _previewHint.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            _summary = new DevExpress.XtraEditors.LabelControl { Dock = DockStyle.Fill, AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal };
            _status = new DevExpress.XtraEditors.LabelControl { Dock = DockStyle.Left, AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal, Width = 440 };
            // The layout is built only after every control above exists, and file drops are
            // accepted on the screen, the path box, the preview and its hint.
            var screen = BuildScreen();
            Controls.Add(screen);
            AttachFileDrop(screen);
            AttachFileDrop(_filePath);
            AttachFileDrop(_preview);
            AttachFileDrop(_previewHint);
            // Runs every 60000 ms, which is one minute; if the company scope changed on a tick,
            // that tick skips the stale-catalog check.
            _catalogRefreshTimer = new Timer { Interval = 60000 };
            _catalogRefreshTimer.Tick += (s, e) =>
            {
                if (!ApplyCompanyScopeIfChanged())
                {
                    RefreshCatalogIfStale();
                }
            };
            _catalogRefreshTimer.Start();
            // LicenseMonitor.Changed is a static event, so it would keep a reference to this
            // control until the Disposed handler unsubscribes.
            LicenseMonitor.Changed += HandleLicenseChanged;
            _activityTimer.Tick += (s, e) => CountActiveTime();
            _activityTimer.Start();
            // The survey target reads the company id through a lambda on each use, so it follows
            // company changes; CanPresentSurvey decides whether a survey may be shown.
            _surveys = new InvoiceAI.Application.Surveys.SurveyCoordinator(
                InvoiceAI.Infrastructure.Surveys.BackendSurveyTarget.For(() => CurrentCompany.Id),
                new InvoiceAI.Infrastructure.Surveys.SurveyStateStore(
                    InvoiceAI.Infrastructure.Surveys.SurveyStateStore.ResolvePath()),
                new InvoiceAI.Presentation.Surveys.SurveyPresenter(this),
                CanPresentSurvey);

            InitializeProblemReports();

            // BeginInvoke needs a window handle, so both calls are posted only after the handle is
            // created and run once the current message has finished.
            HandleCreated += (s, e) =>
            {
                BeginInvoke(new MethodInvoker(InitializeDeferredState));
                BeginInvoke(new MethodInvoker(() => RefreshLicenseStateAsync()));
            };
            // The null-conditional calls cover services that may never have been created.
            Disposed += (s, e) =>
            {
                LicenseMonitor.Changed -= HandleLicenseChanged;
                _prefetchCancellation.Cancel();
                _prefetchCancellation.Dispose();
                _catalogRefreshTimer.Dispose();
                _activityTimer.Dispose();
                _feedbackUploader?.Dispose();
                _reconciliation.Dispose();
                _orgMemorySync?.Dispose();
                _historyPrefill?.Dispose();
                _ocrBudgetRefreshTimer.Dispose();
                _pluginUpdateTimer.Dispose();
                _moreMenu.Dispose();
                _toolsMenu.Dispose();
                _clearCurrentButton.Dispose();
                _createSelectedProductsButton.Dispose();
                _openPdfButton.Dispose();
                _reloadCatalogButton.Dispose();
                _togglePreviewButton.Dispose();
            };
        }

        /// <summary>
        /// Header text edits default to a width of 130 with a top margin of 2 and a right margin of
        /// 7.
        /// </summary>
        private static DevExpress.XtraEditors.TextEdit CreateHeaderEdit(int width = 130, bool readOnly = false)
        {
            var edit = new DevExpress.XtraEditors.TextEdit
            { Width = width, Margin = new Padding(0, 2, 7, 0) };
            edit.Properties.ReadOnly = readOnly;
            return edit;
        }

        /// <summary>
        /// Selection combos allow free typing and use a right margin of 10 instead of 7.
        /// </summary>
        private static DevExpress.XtraEditors.ComboBoxEdit CreateSelectionEdit(int width)
        {
            var edit = new DevExpress.XtraEditors.ComboBoxEdit
            {
                Width = width,
                Margin = new Padding(0, 2, 10, 0)
            };
            edit.Properties.TextEditStyle = TextEditStyles.Standard;
            return edit;
        }

        /// <summary>
        /// Labels get a top margin of 7, against 2 for the edits.
        /// </summary>
        private static DevExpress.XtraEditors.LabelControl FieldLabel(string text)
        {
            return new DevExpress.XtraEditors.LabelControl
            {
                Text = text,
                Margin = new Padding(0, 7, 4, 0)
            };
        }

        /// <summary>
        /// Buttons size themselves to their text, with a margin of 3 on every side.
        /// </summary>
        private static DevExpress.XtraEditors.SimpleButton AutoButton(string text)
        {
            return new DevExpress.XtraEditors.SimpleButton
            {
                Text = text,
                AutoSize = true,
                Margin = new Padding(3, 3, 3, 3)
            };
        }

        /// <summary>
        /// Gives the selected lines when at least one is selected; with a count of 0 it gives the
        /// whole _lines list, so a bulk action on an empty selection covers every line.
        /// </summary>
        private IEnumerable<ParsedLine> LinesForBulkAction()
        {
            var selected = GetSelectedLines();
            if (selected.Count <= 0)
            {
                return _lines;
            }

            return selected;
        }
    }
}
