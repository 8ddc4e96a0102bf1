/*
 * Builds the incoming-invoice recognition screen and wires each control to its handler method. The
 * constructor first applies the current company's scope, because the settings it returns set the
 * initial state of the post-immediately checkbox. It then creates the header editors, the action
 * buttons, the line grid with its combo-box cell editors, and the warnings, preview and status
 * controls, and lays them out with BuildScreen. Three UI timers poll on their own schedules: OCR
 * budget, plugin updates and catalog freshness. Work that needs a window handle is queued once the
 * handle exists, and the Disposed handler unhooks the static license event, cancels the prefetch
 * token and disposes the timers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using InvoiceAI.Application.Importing;
using InvoiceAI.Application.Matching;
using InvoiceAI.Application.Recognition;
using InvoiceAI.Domain;
using InvoiceAI.Infrastructure.Backend;
using InvoiceAI.Infrastructure.History;
using InvoiceAI.Infrastructure.Learning;
using InvoiceAI.Infrastructure.Licensing;
using InvoiceAI.Infrastructure.Settings;
using InvoiceAI.Infrastructure.Syrve;
using InvoiceAI.Localization;
using Resto.Data;

namespace InvoiceAI.Presentation.Import
{
    /// <summary>
    /// Экран распознавания входящей накладной.
    /// </summary>
    public sealed partial class InvoiceImportControl : UserControl, IDiscountPromptView
    {
        /// <summary>
        /// The L suffix makes the product a long: 15 * 1024 * 1024 = 15,728,640 bytes.
        /// </summary>
        private const long MaxUploadBytes = 15L * 1024 * 1024;

        private readonly TextEdit _filePath;
        private readonly LabelControl _status;
        private readonly SimpleButton _selectButton;
        private readonly SimpleButton _clearCurrentButton;
        private readonly SimpleButton _openPdfButton;
        private readonly SimpleButton _recognizeButton;
        private readonly SimpleButton _reloadCatalogButton;
        private readonly SimpleButton _createSupplierButton;
        private readonly SimpleButton _historyButton;
        private readonly SimpleButton _queueButton;
        private readonly LabelControl _ocrBudgetIndicator;
        /// <summary>
        /// This is the System.Windows.Forms timer, since no other Timer namespace is imported, so
        /// its Tick runs on the UI thread and may touch controls directly.
        /// </summary>
        private readonly Timer _ocrBudgetRefreshTimer;
        private readonly LabelControl _updateNotice;
        private readonly Timer _pluginUpdateTimer;
        private readonly SimpleButton _helpButton;
        private readonly TextEdit _invoiceNumber;
        private readonly DateEdit _invoiceDate;
        private readonly DateEdit _dueDate;
        private readonly TextEdit _supplier;
        private readonly TextEdit _currency;
        private readonly TextEdit _totalWithoutVat;
        private readonly TextEdit _totalAmount;
        private readonly TextEdit _vatAmount;
        private readonly TextEdit _exciseAmount;
        private readonly ComboBoxEdit _syrveSupplier;
        private readonly ComboBoxEdit _headerStore;
        private readonly ComboBoxEdit _conception;
        private readonly ComboBoxEdit _unitPicker;
        /// <summary>
        /// Starts checked; each toggle calls ApplyStoreMode.
        /// </summary>
        private readonly CheckEdit _singleStore;

        private readonly CheckEdit _postImmediately;
        private readonly SimpleButton _reloadReferencesButton;
        private readonly SimpleButton _applyStoreButton;
        private readonly SimpleButton _applyPackageButton;
        private readonly SimpleButton _applyUnitButton;
        private readonly LabelControl _supplierMatchCaption;
        private readonly SimpleButton _searchProductButton;
        private readonly SimpleButton _togglePreviewButton;
        private readonly SimpleButton _confirmMatchesButton;
        private readonly SimpleButton _undoButton;
        private readonly SimpleButton _addLineButton;
        private readonly SimpleButton _deleteLinesButton;
        private readonly SimpleButton _applyDocumentDiscountButton;
        private readonly SimpleButton _saveDraftButton;
        private readonly SimpleButton _createProductButton;
        private readonly SimpleButton _createSelectedProductsButton;
        private readonly GridControl _itemsGrid;
        private readonly GridView _itemsView;
        /// <summary>
        /// These four combo editors are registered in the grid's RepositoryItems in the
        /// constructor, before ConfigureItemGrid runs.
        /// </summary>
        private readonly RepositoryItemComboBox _storeEditor;
        private readonly RepositoryItemComboBox _productEditor;
        private readonly RepositoryItemComboBox _packageEditor;
        private readonly RepositoryItemComboBox _unitEditor;
        private const int UndoDepth = 25;
        private bool _restoringUndo;
        private bool _enforcingCellSelection;
        private readonly MemoEdit _warnings;
        private readonly PictureBox _preview;
        private readonly LabelControl _previewHint;
        private readonly LabelControl _summary;
        /// <summary>
        /// Field initializers run before the constructor body, so this button and the next already
        /// exist when the constructor starts building the rest of the screen.
        /// </summary>
        private readonly SimpleButton _columnsButton = new SimpleButton {
            Text = Localization.Strings.Get("Import_ColumnsButton") };
        private readonly SimpleButton _moreButton = new SimpleButton {
            Text = Localization.Strings.Get("Import_MoreButton") };

        private SplitContainer _bodySplit;
        /// <summary>
        /// Created first in the constructor and given this control as its IDiscountPromptView.
        /// </summary>
        private readonly DocumentDiscountController _discountController;
        private InvoiceHistoryStore _history;
        private InvoiceLearningStore _learning;
        private InvoiceImportQueue _importQueue;
        private SyrveCatalogSnapshotStore _catalogSnapshot;
        private string _lastCompanyId;
        private readonly Timer _catalogRefreshTimer;
        private const int MinimumContentWidth = 900;
        private const int MinimumContentHeight = 560;
        private const int PreviewMinimumScreenWidth = 1250;
        private const int StatusRowHeight = 34;
        private const int WarningsHeight = 64;

        /// <summary>
        /// Keyed by string with the default ordinal comparer, so keys differing only in letter case
        /// are separate entries.
        /// </summary>
        private readonly Dictionary<string, CatalogContainer> _packageChoices = new Dictionary<string, CatalogContainer>();
        private IReadOnlyList<MeasureUnit> _measureUnits = new List<MeasureUnit>();
        private bool _previewChosenByUser;

        private readonly List<string> _undoStack = new List<string>();
        /// <summary>
        /// This list is the grid's DataSource, so adding or removing lines through it is reflected
        /// in the grid without rebinding.
        /// </summary>
        private readonly BindingList<ParsedLine> _lines = new BindingList<ParsedLine>();
        private readonly InvoiceResultMapper _resultMapper = new InvoiceResultMapper();
        private readonly IProductCatalog _productCatalog = new SyrveProductCatalog();
        private readonly ISyrveReferenceCatalog _referenceCatalog = new SyrveReferenceCatalog();
        private readonly IIncomingInvoiceGateway _invoiceGateway = new SyrveIncomingInvoiceGateway();
        private readonly SyrveProductCreator _productCreator = new SyrveProductCreator();
        private readonly InvoiceDraftBuilder _draftBuilder = new InvoiceDraftBuilder();
        private readonly NomenclatureMatcher _matcher = new NomenclatureMatcher();
        private readonly Dictionary<string, CatalogProduct> _productChoices = new Dictionary<string, CatalogProduct>();
        /// <summary>
        /// Cancelled and then disposed when the control is disposed.
        /// </summary>
        private readonly System.Threading.CancellationTokenSource _prefetchCancellation = new System.Threading.CancellationTokenSource();
        /// <summary>
        /// Starts with all three references null until a catalog load replaces the object.
        /// </summary>
        private SyrveReferences _references = new SyrveReferences(null, null, null);
        private string _selectedPath;
        private byte[] _selectedDocument;
        private string _selectedFileName;
        private string _selectedMimeType;
        private Guid? _historyEntryId;
        private ParsedInvoice _invoice;
        private bool _bindingHeader;
        private bool _invoiceSaved;
        private Guid? _savedDocumentId;
        private bool _applyingLearnedDefaults;
        private bool _isBusy;
        private bool _catalogRefreshing;
        private bool _deferredStateInitialized;
        private bool _advanceWhenPrefetchCompletes;
        private LicenseDecision _lastLicense;
        private OcrBudgetStatus _lastBudget;
        private Task _prefetchTask;
        private DateTime? _catalogUpdatedAtUtc;
        /// <summary>
        /// Defaults to allowing OCR until a license check says otherwise.
        /// </summary>
        private bool _licenseAllowsOcr = true;
        private readonly Application.Notices.NoticeAnnouncer _noticeAnnouncer =
            new Application.Notices.NoticeAnnouncer();

        public InvoiceImportControl()
        {
            // Created before any controls, so the controller exists by the time any button handler
            // can run.
            _discountController = new DocumentDiscountController(this);
            // Must run before _postImmediately is built, because settings.AutoPostEnabled sets
            // that checkbox's initial state.
            var settings = ApplyCompanyScope(CurrentCompany.Id);

            _filePath = new TextEdit { Width = 380 };
            // Read-only, so the path shown changes only through code, not by typing.
            _filePath.Properties.ReadOnly = true;
            _selectButton = new SimpleButton { Text = Strings.Get("Import_ChooseFileButton"), Width = 125 };
            _selectButton.Click += (s, e) => SelectFile();
            _clearCurrentButton = new SimpleButton
            {
                Text = Strings.Get("Import_ClearCurrentButton"),
                Width = 135,
                Enabled = false
            };
            _clearCurrentButton.Click += (s, e) => ClearCurrentInvoice();
            _openPdfButton = new SimpleButton
            {
                Text = Strings.Get("History_OpenPdf"), Width = 115, Enabled = false, Visible = false
            };
            _openPdfButton.Click += (s, e) => OpenCurrentPdf();
            _recognizeButton = new SimpleButton
            {
                Text = Strings.Get("Import_RecognizeButton"), Width = 120, Enabled = false
            };
            // The handler awaits RecognizeAsync, so the click returns at the first await and the
            // UI thread stays free while recognition runs.
            _recognizeButton.Click += async (s, e) => await RecognizeAsync();
            _reloadCatalogButton = new SimpleButton { Text = Strings.Get("Import_ReloadCatalogButton"), Width = 175 };
            // This button and _reloadReferencesButton both call LoadCatalog.
            _reloadCatalogButton.Click += (s, e) => LoadCatalog();

            _createSupplierButton = new SimpleButton { Text = Strings.Get("Import_CreateSupplierButton"), Width = 130 };
            _createSupplierButton.Click += async (s, e) => await CreateSupplierAsync();

            _historyButton = new SimpleButton { Text = Strings.Get("Import_HistoryButton"), Width = 100 };
            _historyButton.Click += (s, e) => ShowHistory();
            // The caption starts with a queue count of 0.
            _queueButton = new SimpleButton { Text = Strings.Format("Import_QueueButtonFormat", 0), Width = 100 };
            _queueButton.Click += (s, e) => ShowQueue();
            _ocrBudgetIndicator = new LabelControl
            {
                AutoSize = true,
                Margin = new Padding(10, 13, 0, 0)
            };
            // Раз в 3 минуты обновляет индикатор бюджета распознавания.
            _ocrBudgetRefreshTimer = new Timer { Interval = 180_000 };
            // The task returned by the refresh is not awaited, so the tick handler returns at
            // once.
            _ocrBudgetRefreshTimer.Tick += (s, e) => RefreshOcrBudgetIndicatorAsync();
            _ocrBudgetRefreshTimer.Start();
            _updateNotice = new LabelControl
            {
                AutoSize = true,
                Margin = new Padding(10, 13, 0, 0),
                ForeColor = Color.DarkOrange
            };
            // 14,400,000 ms is 4 hours between update checks.
            _pluginUpdateTimer = new Timer { Interval = 14_400_000 };
            _pluginUpdateTimer.Tick += (s, e) => CheckAndApplyPluginUpdateAsync();
            _pluginUpdateTimer.Start();
            _helpButton = new SimpleButton { Text = Strings.Get("Import_HelpButton"), Width = 100 };
            _helpButton.Click += (s, e) => ShowInstructions();

            _invoiceNumber = CreateHeaderEdit();
            // Date editors are built directly but use the same margin as CreateHeaderEdit.
            _invoiceDate = new DateEdit { Width = 115, Margin = new Padding(0, 2, 10, 0) };
            _dueDate = new DateEdit { Width = 115, Margin = new Padding(0, 2, 10, 0) };
            _supplier = CreateHeaderEdit(230);
            _currency = CreateHeaderEdit(70);
            // The three totals are read-only, while the excise amount below stays editable because
            // its edits drive excise allocation.
            _totalWithoutVat = CreateHeaderEdit(110, readOnly: true);
            _totalAmount = CreateHeaderEdit(110, readOnly: true);
            _vatAmount = CreateHeaderEdit(110, readOnly: true);
            _exciseAmount = CreateHeaderEdit(90);
            _syrveSupplier = CreateSelectionEdit(250);
            _headerStore = CreateSelectionEdit(210);
            _conception = CreateSelectionEdit(160);
            _unitPicker = CreateSelectionEdit(150);
            _singleStore = new CheckEdit
            {
                Text = Strings.Get("Import_SingleStoreLabel"), Checked = true, Width = 190, Margin = new Padding(0, 2, 8, 0)
            };
            _singleStore.CheckedChanged += (s, e) => ApplyStoreMode();
            _reloadReferencesButton = new SimpleButton
            {
                Text = Strings.Get("Import_ReloadReferencesButton"), Width = 145
            };
            _reloadReferencesButton.Click += (s, e) => LoadCatalog();
            _applyStoreButton = AutoButton(
                Strings.Get("Import_ApplyStoreButton"));
            _applyStoreButton.Click += (s, e) => ApplyHeaderStore();
            _applyPackageButton = AutoButton(
                Strings.Get("Import_ApplyPackageButton"));
            // Passing true together with the bulk-action lines selects the mode
            // RecalculatePackages uses for this explicit apply.
            _applyPackageButton.Click += (s, e) => RecalculatePackages(LinesForBulkAction(), true);
            _applyUnitButton = AutoButton(
                Strings.Get("Import_ApplyUnitButton"));
            _applyUnitButton.Click += (s, e) => ApplyUnitToLines(LinesForBulkAction());
            _supplierMatchCaption = new LabelControl
            {
                AutoSizeMode = LabelAutoSizeMode.None,
                Margin = new Padding(4, 7, 10, 0)
            };
            // Grey text, RGB 120/120/120.
            _supplierMatchCaption.Appearance.ForeColor = Color.FromArgb(120, 120, 120);
            _searchProductButton = AutoButton(
                Strings.Get("Import_SearchProductButton"));
            _searchProductButton.Dock = DockStyle.Right;
            _searchProductButton.Enabled = false;
            _searchProductButton.Click += (s, e) => SearchProductForFocusedLine();
            _togglePreviewButton = AutoButton(
                Strings.Get("Import_HidePreviewButton"));
            _togglePreviewButton.Click += (s, e) => TogglePreviewPanel();
            _confirmMatchesButton = AutoButton(
                Strings.Get("Import_ConfirmMatchesButton"));
            _confirmMatchesButton.Click += (s, e) => ConfirmMatches(LinesForBulkAction());
            _undoButton = AutoButton(
                Strings.Get("Import_UndoButton"));
            _undoButton.Click += (s, e) => Undo();
            // Undo starts disabled; delete below does too.
            _undoButton.Enabled = false;
            _addLineButton = AutoButton(
                Strings.Get("Import_AddLineButton"));
            _addLineButton.Click += (s, e) => AddManualLine();
            _deleteLinesButton = AutoButton(
                Strings.Get("Import_DeleteLinesButton"));
            _deleteLinesButton.Click += (s, e) => DeleteSelectedLines();
            _deleteLinesButton.Enabled = false;
            _postImmediately = new CheckEdit
            {
                Text = Strings.Get("Import_PostImmediatelyLabel"),
                Width = 95,
                Dock = DockStyle.Right,
                Checked = settings.AutoPostEnabled
            };
            _postImmediately.CheckedChanged += (s, e) => SaveAutoPostPreference(_postImmediately.Checked);
            _applyDocumentDiscountButton = new SimpleButton
            {
                Text = Strings.Get("Import_DistributeDiscountButton"),
                Width = 165,
                Dock = DockStyle.Right,
                Enabled = false
            };
            // The false argument selects a mode of ApplyDocumentDiscount for this button-driven
            // call.
            _applyDocumentDiscountButton.Click += (s, e) => ApplyDocumentDiscount(false);
            _saveDraftButton = new SimpleButton
            {
                Text = Strings.Get("Import_SendInvoiceButton"), Width = 160, Dock = DockStyle.Right, Enabled = false
            };
            // The call's task is not awaited; the click handler returns immediately.
            _saveDraftButton.Click += (s, e) => SaveIncomingInvoiceAsync();
            _createProductButton = new SimpleButton
            {
                Text = Strings.Get("Import_CreateProductButton"), Width = 100, Dock = DockStyle.Right, Enabled = false
            };
            _createProductButton.Click += (s, e) => CreateProductForFocusedLine();
            _createSelectedProductsButton = new SimpleButton
            {
                Text = Strings.Get("Import_CreateSelectedButton"), Width = 145, Dock = DockStyle.Right, Enabled = false
            };
            _createSelectedProductsButton.Click += (s, e) => CreateProductsForSelectedLines();

            // Every header text or date edit sends the new value through UpdateInvoiceHeader.
            _invoiceNumber.EditValueChanged += (s, e) => UpdateInvoiceHeader();
            _invoiceDate.EditValueChanged += (s, e) => UpdateInvoiceHeader();
            _dueDate.EditValueChanged += (s, e) => UpdateInvoiceHeader();
            _supplier.EditValueChanged += (s, e) => UpdateInvoiceHeader();
            _currency.EditValueChanged += (s, e) => UpdateInvoiceHeader();
            // On each excise edit the header is updated first, then excise allocation is
            // attempted.
            _exciseAmount.EditValueChanged += (s, e) =>
            {
                UpdateInvoiceHeader();
                TryAutoAllocateExcise();
            };
            _syrveSupplier.EditValueChanged += (s, e) => OnSyrveSupplierChanged();
            // Store and conception changes only mark the invoice as changed; they do not go
            // through UpdateInvoiceHeader.
            _headerStore.EditValueChanged += (s, e) => MarkInvoiceChanged();
            _conception.EditValueChanged += (s, e) => MarkInvoiceChanged();

            _itemsGrid = new GridControl { Dock = DockStyle.Fill, DataSource = _lines };
            // The view is created for this grid and then set as its MainView, so the grid shows
            // it.
            _itemsView = new GridView(_itemsGrid) { };
            _itemsGrid.MainView = _itemsView;
            // Standard text edit style lets the user type into the cell as well as pick from the
            // list.
            _storeEditor = new RepositoryItemComboBox { TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.Standard };
            _productEditor = new RepositoryItemComboBox { TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.Standard };
            _packageEditor = new RepositoryItemComboBox { TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.Standard };
            _unitEditor = new RepositoryItemComboBox { TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.Standard };
            _itemsGrid.RepositoryItems.Add(_storeEditor);
            _itemsGrid.RepositoryItems.Add(_productEditor);
            _itemsGrid.RepositoryItems.Add(_packageEditor);
            _itemsGrid.RepositoryItems.Add(_unitEditor);
            ConfigureItemGrid();
            _itemsView.ShowingEditor += OnShowingEditor;
            // CellValueChanging fires before the new value is committed, so the snapshot holds the
            // state before the edit.
            _itemsView.CellValueChanging += (s, e) => PushUndoSnapshot();
            _itemsView.CellValueChanged += OnItemValueChanged;
            _itemsView.FocusedRowChanged += (s, e) => UpdateCreateProductAvailability();
            // Both SelectionChanged handlers run in subscription order: the cell-selection rule
            // first, then the button availability update.
            _itemsView.SelectionChanged += (s, e) => EnforceSingleColumnCellSelection();
            _itemsView.SelectionChanged += (s, e) => UpdateCreateProductAvailability();

            _warnings = new MemoEdit { Dock = DockStyle.Fill };
            _warnings.Properties.ReadOnly = true;
            _warnings.Properties.WordWrap = true;
            // Zoom scales the page image to fit while keeping its aspect ratio.
            _preview = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.FromArgb(48, 48, 48) };
            _previewHint = new LabelControl
            {
            Dock = DockStyle.Fill, AutoSizeMode = LabelAutoSizeMode.Horizontal, Text = Strings.Get("Import_PreviewHint")
            };
            _previewHint.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            _previewHint.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            _summary = new LabelControl
            {
                Dock = DockStyle.Fill, AutoSizeMode = LabelAutoSizeMode.Horizontal
            };
            _status = new LabelControl { Dock = DockStyle.Left, AutoSizeMode = LabelAutoSizeMode.Horizontal, Width = 440 };

            // Built only after every control above exists, because the layout places them.
            var screen = BuildScreen();
            Controls.Add(screen);
            // WinForms raises drag events on the control under the cursor, so each surface that
            // can receive a dropped file needs its own hookup.
            AttachFileDrop(screen);
            AttachFileDrop(_filePath);
            AttachFileDrop(_preview);
            AttachFileDrop(_previewHint);
            // Раз в минуту проверяет смену компании и при необходимости
            // обновляет устаревший каталог.
            _catalogRefreshTimer = new Timer { Interval = 60000 };
            // If the company changed, that tick stops after re-scoping and skips the staleness
            // check.
            _catalogRefreshTimer.Tick += (s, e) =>
            {
                if (ApplyCompanyScopeIfChanged()) return;
                RefreshCatalogIfStale();
            };
            _catalogRefreshTimer.Start();
            // This static event holds a reference to this control until the Disposed handler below
            // removes it.
            Infrastructure.Licensing.LicenseMonitor.Changed += HandleLicenseChanged;
            HandleCreated += (s, e) =>
            {
                // BeginInvoke needs a window handle, so both calls are queued here; messages run
                // in order, so deferred state is initialized before the license refresh starts.
                BeginInvoke((MethodInvoker)InitializeDeferredState);
                BeginInvoke((MethodInvoker)(() => RefreshLicenseStateAsync()));
            };
            Disposed += (s, e) =>
            {
                // Обработчик статики держит ссылку на control; его надо снять.
                Infrastructure.Licensing.LicenseMonitor.Changed -= HandleLicenseChanged;
                // Cancel must come before Dispose, since calling Cancel on a disposed token source
                // throws ObjectDisposedException.
                _prefetchCancellation.Cancel();
                _prefetchCancellation.Dispose();
                // Disposing the timers stops their ticks, so no handler runs against the disposed
                // control.
                _catalogRefreshTimer.Dispose();
                _ocrBudgetRefreshTimer.Dispose();
                _pluginUpdateTimer.Dispose();
            };
        }

        /// <summary>
        /// Makes a header text box with the shared margin; for example, CreateHeaderEdit(110,
        /// readOnly: true) gives the 110-wide read-only total fields, and the no-argument call
        /// gives an editable 130-wide box.
        /// </summary>
        private static TextEdit CreateHeaderEdit(int width = 130, bool readOnly = false)
        {
            var editor = new TextEdit { Width = width, Margin = new Padding(0, 2, 10, 0) };
            editor.Properties.ReadOnly = readOnly;
            return editor;
        }
    }
}
