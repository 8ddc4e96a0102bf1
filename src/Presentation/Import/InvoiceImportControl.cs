/*
 * Declares the state of a WinForms invoice import screen: the editors, buttons, grid and timers it
 * shows, the document picked for upload, the parsed invoice, draft-save status, busy and re-entry
 * flags, and the services it talks to. The parameterless constructor builds default infrastructure
 * and hands it to another constructor on the same class. That default is a company reconciliation
 * made from per-company factories and live lookups, plus a Syrve incoming-invoice gateway. Service
 * fields marked readonly are fixed once construction ends, while the others can be assigned later.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using InvoiceAI.Domain;
using InvoiceAI.Application.Importing;
namespace InvoiceAI.Presentation.Import
{
    public sealed partial class InvoiceImportControl : UserControl, IDiscountPromptView
    {
        // ---- Controls ---------------------------------------------------------------
        private const long MaxUploadBytes = 15L * 1024 * 1024;
        /// <summary>
        /// Every control field here is readonly, so each can be assigned only by a field
        /// initializer or a constructor and never replaced afterwards.
        /// </summary>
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
        /// A System.Windows.Forms.Timer raises Tick on the UI thread, so its handlers can touch
        /// these controls without marshalling.
        /// </summary>
        private readonly System.Windows.Forms.Timer _ocrBudgetRefreshTimer;
        private readonly LabelControl _updateNotice;
        private readonly System.Windows.Forms.Timer _pluginUpdateTimer;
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
        private readonly CheckEdit _singleStore;
        private readonly CheckEdit _postImmediately;
        private readonly SimpleButton _applyStoreButton;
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
        // ----- Searchable lookup comboboxes ------------------------------------------
        private readonly RepositoryItemComboBox _storeEditor;
        private readonly RepositoryItemComboBox _productEditor;
        private readonly RepositoryItemComboBox _packageEditor;
        private readonly RepositoryItemComboBox _unitEditor;
        /// <summary>
        /// A fixed count of 25, held as a compile-time constant.
        /// </summary>
        private const int UndoDepth = 25;
        /// <summary>
        /// Both flags start false, like every bool field here until code sets it.
        /// </summary>
        private bool _restoringUndo;
        private bool _enforcingCellSelection;
        private readonly MemoEdit _warnings;
        private readonly PictureBox _preview;
        private readonly LabelControl _previewHint;
        private readonly LabelControl _summary;
        /// <summary>
        /// Unlike the fields around it, this one is not readonly, so it can be assigned after
        /// construction.
        /// </summary>
        private System.Windows.Forms.SplitContainer _bodySplit;
        /// <summary>
        /// The gateway, the discount controller and the reconciliation are readonly, so a
        /// constructor must set them and nothing can swap them later.
        /// </summary>
        private readonly IIncomingInvoiceGateway _invoiceGateway;
        private readonly DocumentDiscountController _discountController;
        /// <summary>
        /// These store and coordinator fields are not readonly, so they can be created or replaced
        /// after the constructor has finished.
        /// </summary>
        private InvoiceAI.Infrastructure.History.InvoiceHistoryStore _history;
        private InvoiceAI.Infrastructure.Learning.InvoiceLearningStore _learning;
        private InvoiceAI.Application.Matching.ILineMatcher _lineMatcher;
        private InvoiceAI.Infrastructure.Feedback.FeedbackOutbox _feedbackOutbox;
        private InvoiceAI.Infrastructure.Feedback.FeedbackUploader _feedbackUploader;
        private InvoiceAI.Infrastructure.OrgMemory.OrgMemorySync _orgMemorySync;
        private InvoiceAI.Application.History.HistoryPrefill _historyPrefill;
        private InvoiceAI.Application.Surveys.SurveyCoordinator _surveys;
        private InvoiceAI.Application.Feedback.MatchFeedbackRecorder _feedbackRecorder;
        private readonly InvoiceAI.Application.Reconciliation.CompanyReconciliation _reconciliation;
        private InvoiceAI.Application.Importing.InvoiceImportQueue _importQueue;
        private InvoiceAI.Infrastructure.Syrve.SyrveCatalogSnapshotStore _catalogSnapshot;
        private string _lastCompanyId;
        private readonly System.Windows.Forms.Timer _catalogRefreshTimer;
        private string _selectedPath;
        /// <summary>
        /// MaxUploadBytes uses the 15L literal so the product is a long: 15 × 1024 × 1024 =
        /// 15,728,640 bytes.
        /// </summary>
        private byte[] _selectedDocument;
        private string _selectedFileName;
        private string _selectedMimeType;
        /// <summary>
        /// Nullable, so it stays null until a value is assigned, and an empty Guid can be told
        /// apart from no entry.
        /// </summary>
        private Guid? _historyEntryId;
        private ParsedInvoice _invoice;
        private bool _bindingHeader;
        private bool _invoiceSaved;
        private Guid? _savedDocumentId;
        private bool _applyingLearnedDefaults;
        private bool _selectingRecognizedSupplier;
        private bool _isBusy;
        private bool _catalogRefreshing;
        private bool _deferredStateInitialized;
        private bool _advanceWhenPrefetchCompletes;
        /// <summary>
        /// Holds the most recent license and OCR budget results, both null until first assigned.
        /// </summary>
        private InvoiceAI.Infrastructure.Licensing.LicenseDecision _lastLicense;
        private InvoiceAI.Infrastructure.Backend.OcrBudgetStatus _lastBudget;
        /// <summary>
        /// Null until a task is assigned, so code that reads it must handle the null case.
        /// </summary>
        private Task _prefetchTask;
        /// <summary>
        /// Nullable, so a missing catalog timestamp stays distinct from any real UTC time.
        /// </summary>
        private DateTime? _catalogUpdatedAtUtc;
        private const int MinimumContentWidth = 900;
        private const int MinimumContentHeight = 560;
        private const int PreviewMinimumScreenWidth = 1330;
        private const int StatusRowHeight = 34;
        /// <summary>
        /// Warnings height of 64 against a compact 40, which is 24 less.
        /// </summary>
        private const int WarningsHeight = 64;
        private const int CompactWarningsHeight = 40;
        private const int CompactBelowHeight = 700;
        private ContextMenuStrip _moreMenu;
        private ContextMenuStrip _toolsMenu;
        private bool _previewChosenByUser;
        private System.Windows.Forms.Panel _screenScroller;
        private InvoiceAI.Presentation.ProblemReports.ProblemReportLauncher _problemReports;
        private InvoiceAI.Application.ProblemReports.ReportReplyCoordinator _reportReplies;
        /// <summary>
        /// Only the lambdas passed here are stored, so the license check and CurrentCompany.Id are
        /// read each time the reconciliation calls them, not once at construction. The ledger
        /// factory resolves a directory from (companyId, primaryCompanyId) and builds a new
        /// MatchLedgerStore on every call. The backend target is given a closure over the companyId
        /// passed to its factory. The license lambda returns true only when the current state
        /// equals LicenseState.Active.
        /// </summary>
        public InvoiceImportControl() : this(
            new InvoiceAI.Application.Reconciliation.CompanyReconciliation(
                (companyId, primaryCompanyId) => new InvoiceAI.Infrastructure.Reconciliation.MatchLedgerStore(
                    InvoiceAI.Infrastructure.Reconciliation.MatchLedgerStore.ResolveDirectory(companyId, primaryCompanyId)),
                new InvoiceAI.Infrastructure.Syrve.SyrveSnapshotSource(),
                InvoiceAI.Infrastructure.Feedback.TelemetryGate.Shared,
                companyId => InvoiceAI.Infrastructure.Reconciliation.BackendReconciliationTarget.For(() => companyId),
                () => InvoiceAI.Infrastructure.Licensing.LicenseMonitor.Current.State
                      == InvoiceAI.Infrastructure.Licensing.LicenseState.Active,
                () => InvoiceAI.Infrastructure.Syrve.CurrentCompany.Id),
            new InvoiceAI.Infrastructure.Syrve.SyrveIncomingInvoiceGateway())
        {
        }
    }
}
