/*
 * Builds the settings panel for one company. The constructor loads InvoiceSettings once, lays out
 * five sections in responsive columns and fills the setting editors from that object; OnSave
 * copies the editors back into the same object and saves it. Activation writes credentials into
 * that shared object and saves at once without reading the editors, so pending edits still need
 * OnSave. Remote checks for connection, license, recognition budget and updates each report into
 * their own status label instead of throwing, and only the budget check can start without a click,
 * after the window handle exists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using InvoiceAI.Application;
using InvoiceAI.Application.Importing;
using InvoiceAI.Application.Notices;
using InvoiceAI.Domain;
using InvoiceAI.Infrastructure.Backend;
using InvoiceAI.Infrastructure.Learning;
using InvoiceAI.Infrastructure.Licensing;
using InvoiceAI.Infrastructure.Settings;
using InvoiceAI.Infrastructure.Syrve;
using InvoiceAI.Localization;
using InvoiceAI.Presentation.Shared;

namespace InvoiceAI.Presentation.Settings;

/// <summary>
/// Настройки плагина: активация, проверка подключения, лицензии и бюджета распознавания,
/// порядок создания поставщиков, хранение очереди, порог предупреждения об изменении цены,
/// фильтр типов номенклатуры каталога и обновления.
/// </summary>
/// <remarks>
/// Сеть без клика — только одна проверка бюджета после создания окна контрола, и только для
/// активированной организации. Остальные проверки идут по кнопкам.
/// </remarks>
public sealed class InvoiceSettingsControl : UserControl
{
    /// <summary>
    /// Single settings instance read by the constructor and mutated in place by activation and
    /// save; nothing reloads it while the control lives.
    /// </summary>
    private readonly InvoiceSettings _settings;
    private readonly string _companyId;
    /// <summary>
    /// Legacy storage company id, passed together with _companyId to the path resolvers of the
    /// learning store and the import queue.
    /// </summary>
    private readonly string _primaryCompanyId;
    private readonly TextEdit _activationCode;
    private readonly SpinEdit _queueRetentionDays;
    private readonly SpinEdit _priceChangeWarningPercent;
    private readonly ComboBoxEdit _supplierOrder;
    private readonly CheckEdit _allowBackendSupplier;
    private readonly CheckEdit _sendPackagingQuantities;
    private readonly SimpleButton _verifyButton;
    private readonly LabelControl _activationStatus;
    private readonly LabelControl _connectionStatus;
    private readonly LabelControl _licenseStatus;
    private readonly LabelControl _ocrBudgetStatus;
    private readonly LabelControl _saveStatus;
    private readonly SimpleButton _saveButton;
    private readonly Timer _saveFeedbackTimer;
    private readonly LabelControl _queueStatus;
    private readonly LabelControl _updateStatus;
    /// <summary>
    /// Maps each selectable product-type flag to its checkbox; OnSave ORs the keys of checked
    /// boxes, and the changing guard counts the checked values here.
    /// </summary>
    private readonly Dictionary<CatalogProductTypes, CheckEdit> _productTypes = new();

    /// <summary>
    /// Both width limits are used only as arguments to ResponsiveColumns in the constructor.
    /// </summary>
    private const int MaxContentWidth = 820;
    private const int TwoColumnMinimumWidth = 1040;

    /// <summary>
    /// Runtime entry point: binds to the current company, enables the deferred budget check and
    /// reads the venue summary from the shared plugin identity.
    /// </summary>
    public InvoiceSettingsControl() : this(CurrentCompany.Id, checkOnLoad: true, SdkPluginIdentityProvider.Shared)
    {
    }

    /// <summary>
    /// Lifetime of the saved notice in milliseconds; ShowSaved reads it on every save, so a changed
    /// value takes effect from the next save.
    /// </summary>
    internal int SaveFeedbackMilliseconds = 3000;

    // companyId/checkOnLoad — швы для тестов: проверки на загрузке им не нужны и ходили бы в сеть.
    internal InvoiceSettingsControl(
        string companyId,
        bool checkOnLoad,
        IPluginIdentityProvider? identity = null)
    {
        _companyId = companyId;
        // Loaded once per control; every handler below reads and mutates this same instance.
        _settings = InvoiceSettings.Load(_companyId);
        // Очередь и история могут лежать в старой папке хранения компании.
        _primaryCompanyId = _settings.LegacyStorageCompanyId;

        var connection = new SectionPanel(Strings.Get("Settings_SectionConnection"));
        _activationStatus = connection.AddStatus();
        connection.AddHint(Strings.Get("Settings_ServerLabel") + ": " + _settings.BackendBaseUrl);
        // identity may be null when the internal constructor is called without it; the
        // null-conditional then passes null to Describe.
        connection.AddHint(SyrveVenueSummary.Describe(identity?.Current().Syrve));
        connection.AddCaption(Strings.Get("Settings_ActivationCodeLabel"));
        _activationCode = new TextEdit();
        // Masks the activation code as it is typed; a successful activation clears the field.
        _activationCode.Properties.PasswordChar = '•';
        var activateButton = CreateButton(Strings.Get("Settings_ActivateButton"));
        activateButton.Click += async (_, _) => await OnActivateAsync();
        connection.Add(InlineRow(_activationCode, activateButton), true);
        connection.AddHint(Strings.Get("Settings_ActivationCodeHint"));
        _verifyButton = CreateButton(Strings.Get("Settings_VerifyButton"));
        _verifyButton.Click += async (_, _) => await OnVerifyAsync();
        connection.Add(_verifyButton, false);
        _connectionStatus = connection.AddStatus();
        _licenseStatus = connection.AddStatus();
        // Reads the learning store synchronously while the form is built; a read error turns into
        // the hint text instead of failing construction.
        connection.AddHint(DescribeHistoryPrefill());
        _ocrBudgetStatus = connection.AddStatus();
        // Placeholder until the deferred budget check overwrites it; ShowActivationState clears it
        // in each of the four states that IsReadyForRemoteChecks rejects.
        _ocrBudgetStatus.Text = Strings.Get("Settings_CheckingBudget");

        var suppliers = new SectionPanel(Strings.Get("Settings_SectionSuppliers"));
        suppliers.AddCaption(Strings.Get("Settings_SupplierOrderLabel"));
        _supplierOrder = new ComboBoxEdit();
        _supplierOrder.Properties.TextEditStyle = TextEditStyles.HideTextEditor;
        _supplierOrder.Properties.Items.Add(Strings.Get("Settings_SupplierOrderSdkFirst"));
        _supplierOrder.Properties.Items.Add(Strings.Get("Settings_SupplierOrderRestFirst"));
        // Index 1 stands for RestApiFirst and any other stored value shows as index 0 (SdkFirst);
        // OnSave applies the same mapping in reverse.
        _supplierOrder.SelectedIndex = _settings.SupplierCreationOrder == SupplierCreationOrder.RestApiFirst ? 1 : 0;
        suppliers.Add(_supplierOrder, true);
        suppliers.AddHint(Strings.Get("Settings_SupplierOrderHint"));
        _allowBackendSupplier = new CheckEdit
        {
            Text = Strings.Get("Settings_SupplierBackendLabel"),
            Checked = _settings.AllowBackendSupplierCreation,
        };
        suppliers.Add(_allowBackendSupplier, true);
        suppliers.AddHint(Strings.Get("Settings_SupplierBackendHint"));

        var invoices = new SectionPanel(Strings.Get("Settings_SectionInvoices"));
        invoices.AddCaption(Strings.Get("Settings_QueueRetentionLabel"));
        // Editor range is 0..365; a stored value outside it is shown clamped but kept on save
        // unless the user edits it, see ChangedOrStored.
        _queueRetentionDays = CreateDaysEdit(_settings.QueueRetentionDays, 365);
        invoices.Add(_queueRetentionDays, false);
        invoices.AddHint(Strings.Get("Settings_QueueRetentionHint"));
        _queueStatus = invoices.AddStatus();
        var pruneButton = CreateButton(Strings.Get("Settings_PruneQueueButton"));
        pruneButton.Click += (_, _) => OnPruneQueueNow();
        invoices.Add(pruneButton, false);
        invoices.AddCaption(Strings.Get("Settings_PriceWarningLabel"));
        // The percent threshold reuses the same spin editor factory with a 0..1000 range and
        // follows the same clamp-and-keep rule on save.
        _priceChangeWarningPercent = CreateDaysEdit(_settings.PriceChangeWarningPercent, 1000);
        invoices.Add(_priceChangeWarningPercent, false);
        invoices.AddHint(Strings.Get("Settings_PriceWarningHint"));
        _sendPackagingQuantities = new CheckEdit
        {
            Text = Strings.Get("Settings_SendPackagingLabel"),
            Checked = _settings.SendPackagingQuantities,
        };
        invoices.Add(_sendPackagingQuantities, true);
        invoices.AddHint(Strings.Get("Settings_SendPackagingHint"));

        var productTypes = new SectionPanel(Strings.Get("Settings_SectionProductTypes"));
        foreach (var type in ProductTypeSelection.Selectable)
        {
            var box = new CheckEdit
            {
                Text = Strings.Get("Settings_ProductType" + type),
                Checked = _settings.CatalogProductTypes.HasFlag(type),
            };
            // The handler reads _productTypes only when the user toggles a box, by which time
            // every box of the loop is registered.
            box.EditValueChanging += OnProductTypeChanging;
            _productTypes.Add(type, box);
            productTypes.Add(box, true);
        }
        productTypes.AddHint(Strings.Get("Settings_ProductTypesHint"));
        productTypes.AddHint(Strings.Format("Settings_ProductTypesApplyHint", Strings.Caption("Import_MoreButton"), Strings.Caption("Import_ReloadCatalogButton")));

        var updates = new SectionPanel(Strings.Get("Settings_SectionUpdates"));
        _updateStatus = updates.AddStatus();
        _updateStatus.Text = Strings.Format("Settings_UpdateCurrentVersion", Infrastructure.Update.PluginUpdateService.CurrentVersion);
        var checkUpdateButton = CreateButton(Strings.Get("Settings_CheckUpdateButton"));
        checkUpdateButton.Click += async (_, _) => await OnCheckForUpdateAsync();
        updates.Add(checkUpdateButton, false);

        // Two groups of sections, connection with suppliers and invoices with product types and
        // updates; ResponsiveColumns arranges them using the two width limits.
        ResponsiveColumns grid = new(new IReadOnlyList<Control>[]
        {
            new Control[] { connection, suppliers },
            new Control[] { invoices, productTypes, updates },
        },
            TwoColumnMinimumWidth,
            MaxContentWidth);

        // Fill with AutoScroll lets the sections scroll when the window is shorter than their
        // total height.
        var content = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(16, 12, 16, 8) };
        content.Controls.Add(grid);

        _saveStatus = new LabelControl
        {
            Dock = DockStyle.Fill,
            AutoSizeMode = LabelAutoSizeMode.Horizontal,
        };
        // Right-aligned and vertically centred so messages sit next to the footer buttons.
        _saveStatus.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
        _saveStatus.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
        var helpButton = CreateButton(Strings.Get("Settings_HelpButton"));
        helpButton.Click += (_, _) => PluginHelp.Show(this);

        _saveButton = CreateButton(Strings.Get("Common_Save"));
        _saveButton.Appearance.Font = new Font(_saveButton.Appearance.Font, FontStyle.Bold);
        _saveButton.MinimumSize = new Size(120, 0);
        _saveButton.Click += (_, _) => OnSave();
        // A Windows Forms timer raises Tick on the UI thread, so EndSaveFeedback can update
        // controls directly.
        _saveFeedbackTimer = new Timer();
        _saveFeedbackTimer.Tick += (_, _) => EndSaveFeedback();

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            AutoSize = true,
            WrapContents = false,
        };
        buttons.Controls.Add(helpButton);
        buttons.Controls.Add(_saveButton);

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 54, Padding = new Padding(16, 10, 16, 10) };
        // Docking is applied from the last added control: the buttons take the right edge first,
        // the 12-pixel spacer sits left of them and the status label fills the remaining width.
        footer.Controls.Add(_saveStatus);
        footer.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 12 });
        footer.Controls.Add(buttons);

        // Content is added before the footer, so the footer docks to the bottom first and content
        // fills the rest.
        Controls.Add(content);
        Controls.Add(footer);

        // Queue status is read from disk once here and refreshed again only after a manual prune.
        RefreshQueueStatus();
        ShowActivationState();

        // Единственная сетевая проверка без клика: без неё строка бюджета оставалась бы пустой.
        if (checkOnLoad && IsReadyForRemoteChecks())
        {
            // BeginInvoke needs a window handle, hence waiting for HandleCreated; posting the call
            // lets handle creation finish before the request starts. The task is discarded because
            // OnCheckOcrBudgetAsync catches its own exceptions.
            HandleCreated += (_, _) => BeginInvoke(new MethodInvoker(() => _ = OnCheckOcrBudgetAsync()));
        }
    }

    // Поле показывает сохранённое значение, зажатое в допустимый диапазон. Если пользователь его
    // не менял, сохраняем исходное значение, а не зажатое.
    private static int ChangedOrStored(SpinEdit edit, int stored)
    {
        // Uses the same clamp formula as CreateDaysEdit, so an untouched field compares equal to
        // clamped.
        var current = Convert.ToInt32(edit.Value);
        var clamped = Math.Min(Math.Max(stored, 0), Convert.ToInt32(edit.Properties.MaxValue));
        // Example: stored 5000 with MaxValue 1000 shows 1000; if the field still reads 1000 the
        // result is 5000, if the user typed 800 it is 800. Typing back exactly 1000 cannot be told
        // apart from no edit and keeps 5000; a stored -3 likewise shows 0 and stays -3.
        return current != clamped ? current : stored;
    }

    private string DescribeHistoryPrefill()
    {
        try
        {
            // The store path depends on both company ids; a null Prefill selects the not-prefilled
            // text, otherwise the date is shown as a local short date.
            var history = new InvoiceLearningStore(InvoiceLearningStore.ResolvePath(_companyId, _primaryCompanyId)).Prefill;
            return history is null
                ? Strings.Get("Settings_HistoryNotPrefilled")
                : Strings.Format("Settings_HistoryPrefilled", history.Invoices, history.Lines, history.DoneAtUtc.ToLocalTime().ToString("d"));
        }
        catch (Exception exception)
        {
            // Any exception while opening or reading the store is reduced to its message inside
            // the hint.
            return Strings.Format("Settings_HistoryUnavailable", exception.Message);
        }
    }

    /// <summary>
    /// Shared button style: width follows the text, height at least 26 pixels, with an 8-pixel gap
    /// to the right and 10 below.
    /// </summary>
    private static SimpleButton CreateButton(string text) =>
        new()
        {
            Text = text,
            AutoSize = true,
            MinimumSize = new Size(0, 26),
            Margin = new Padding(0, 0, 8, 10),
        };

    /// <summary>
    /// Clamps the initial value into 0..maximum with the same formula ChangedOrStored uses, which
    /// is what lets an untouched field be recognised at save.
    /// </summary>
    private static SpinEdit CreateDaysEdit(int value, int maximum) =>
        new()
        {
            Width = 100,
            Properties = { IsFloatValue = false, MinValue = 0, MaxValue = maximum },
            Value = Math.Min(Math.Max(value, 0), maximum),
        };

    /// <summary>
    /// Редактор во всю доступную ширину строки с элементом действия справа.
    /// </summary>
    private static Control InlineRow(Control fill, Control trailing)
    {
        // One row whose first column takes all leftover width and whose second column sizes to the
        // trailing control.
        var row = new TableLayoutPanel
        {
            ColumnCount = 2,
            RowCount = 1,
            AutoSize = true,
            ColumnStyles =
            {
                new ColumnStyle(SizeType.Percent, 100f),
                new ColumnStyle(SizeType.AutoSize),
            },
        };
        // Anchored on both sides so the editor stretches across its percent column.
        fill.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        fill.Margin = new Padding(0, 0, 8, 0);
        trailing.Anchor = AnchorStyles.Left;
        trailing.Margin = new Padding(0);
        row.Controls.Add(fill, 0, 0);
        row.Controls.Add(trailing, 1, 0);
        return row;
    }

    // Сеть разрешена только для уже активированной организации, без расхождения компаний,
    // без необходимости выбрать компанию и без повторной активации.
    private bool IsReadyForRemoteChecks() =>
        !string.IsNullOrEmpty(_settings.OrganizationId)
        && !_settings.HasCompanyMismatch(_companyId)
        && !_settings.RequiresCompanySelection(_companyId)
        && !_settings.NeedsCompanyReactivation();

    private void ShowActivationState()
    {
        var activated = !string.IsNullOrEmpty(_settings.OrganizationId);
        var selectionRequired = activated && _settings.RequiresCompanySelection(_companyId);
        var companyMismatch = activated && _settings.HasCompanyMismatch(_companyId);
        // Branch order matters: a required company selection is reported before a mismatch, a
        // mismatch before reactivation, and only an activated organization with none of these
        // problems keeps the budget placeholder.
        if (selectionRequired)
        {
            _activationStatus.Text = Strings.Get("Settings_CompanySelectionRequired");
            _activationStatus.ForeColor = Color.Firebrick;
            _ocrBudgetStatus.Text = "";
        }
        else if (companyMismatch)
        {
            // Бюджет показываем только для своей компании: при расхождении строка очищается.
            _activationStatus.Text = Strings.Get("Settings_CompanyMismatch");
            _activationStatus.ForeColor = Color.Firebrick;
            _ocrBudgetStatus.Text = "";
        }
        else if (activated && _settings.NeedsCompanyReactivation())
        {
            _activationStatus.Text = Strings.Get("Settings_AlreadyActivated") + " " + Strings.Get("Settings_NeedsCompanyReactivation");
            _activationStatus.ForeColor = Color.Firebrick;
            _ocrBudgetStatus.Text = "";
        }
        else
        {
            if (activated)
            {
                _activationStatus.Text = Strings.Get("Settings_AlreadyActivated");
                _activationStatus.ForeColor = Color.SeaGreen;
                // Returns without touching _ocrBudgetStatus, so the placeholder or the deferred
                // check result stays visible.
                return;
            }

            _ocrBudgetStatus.Text = "";
            _activationStatus.Text = Strings.Get("Settings_NotActivatedYet");
            _activationStatus.ForeColor = Color.DarkOrange;
            // Ошибку чтения файла настроек показываем в строке статуса сохранения.
            if (!string.IsNullOrEmpty(_settings.LoadError))
            {
                // LoadError is surfaced only in the not-activated branch; activated states do not
                // show it here.
                _saveStatus.Text = _settings.LoadError;
            }
        }
    }

    private async Task OnActivateAsync()
    {
        // Stops activation before any save when the settings file could not be read, using the
        // NotOverwritten text as the reason.
        if (_settings.HasUnreadFile())
        {
            _activationStatus.ForeColor = Color.Firebrick;
            _activationStatus.Text = Strings.Format("Settings_ActivationFailedPrefix", Strings.Get("Settings_NotOverwritten"));
            return;
        }

        var code = _activationCode.Text.Trim();
        if (string.IsNullOrWhiteSpace(code))
        {
            _activationStatus.Text = Strings.Get("Settings_EnterActivationCode");
            return;
        }
        // Checks the live CurrentCompany.Id rather than _companyId, and the same live id is stored
        // below as ActivatedCompanyId.
        if (string.IsNullOrEmpty(CurrentCompany.Id))
        {
            _activationStatus.Text = Strings.Get("Settings_CompanySelectionRequired");
            return;
        }

        _activationStatus.Text = Strings.Get("Settings_Activating");
        try
        {
            // The activation request is sent with an empty API key; the organization token comes
            // back in the response.
            var client = new BackendClient(_settings.BackendBaseUrl, "");
            var result = await client.ActivatePluginAsync(code, _settings.TerminalUid, Environment.MachineName);
            // Both id and token are required; throwing routes a partial response to the catch
            // below before anything is assigned or saved.
            if (string.IsNullOrWhiteSpace(result.OrganizationId) || string.IsNullOrWhiteSpace(result.AccessToken))
            {
                throw new InvalidOperationException(Strings.Get("Settings_NoActivationData"));
            }
            _settings.OrganizationId = result.OrganizationId;
            _settings.OrganizationApiKey = result.AccessToken;
            _settings.ActivatedCompanyId = CurrentCompany.Id;
            // The confirmation time moves only for an Active license and otherwise keeps the
            // previous value, while the expiration is overwritten in every case.
            _settings.LastLicenseConfirmedAt = result.License.State == LicenseState.Active ? DateTimeOffset.UtcNow : _settings.LastLicenseConfirmedAt;
            _settings.LastLicenseExpiration = result.License.Expiration;
            // Сразу на диск: иначе закрытие формы без «Сохранить» теряет только что активированный ключ.
            _settings.Save();
            _activationCode.Text = "";
            // Лицензионный монитор запускается после подтверждённой активации.
            LicenseMonitor.Start();
            _activationStatus.ForeColor = Color.SeaGreen;
            _activationStatus.Text = string.IsNullOrWhiteSpace(result.Organization)
                ? Strings.Get("Settings_ActivatedGeneric")
                : Strings.Format("Settings_ActivatedForOrg", result.Organization);
            _licenseStatus.Text = FormatLicenseDecision(result.License);
        }
        catch (Exception exception)
        {
            _activationStatus.ForeColor = Color.Firebrick;
            // Covers network errors, the missing-data throw above and a failing Save alike.
            _activationStatus.Text = Strings.Format("Settings_ActivationFailedPrefix", UserFacingError.Describe(exception, Strings.Get("Settings_ActivationFailedFallback")));
        }
    }

    private async Task OnVerifyAsync()
    {
        // Without an organization no request is sent and only the connection line changes.
        if (string.IsNullOrEmpty(_settings.OrganizationId))
        {
            _connectionStatus.ForeColor = Color.DarkOrange;
            _connectionStatus.Text = Strings.Get("Settings_NotActivatedYet");
            return;
        }

        // Disabled for the whole sequence so a second click cannot start overlapping checks; the
        // finally block re-enables it even after a failure.
        _verifyButton.Enabled = false;
        try
        {
            // Runs sequentially: an exception from the connection or license check skips the later
            // checks and lands in the catch below, while the budget check reports its own errors
            // in its label.
            await OnCheckConnectionAsync();
            await OnCheckLicenseAsync();
            await OnCheckOcrBudgetAsync();
        }
        catch (Exception exception)
        {
            _connectionStatus.ForeColor = Color.Firebrick;
            _connectionStatus.Text = Strings.Format("Settings_OcrBudgetCheckFailedPrefix", UserFacingError.Describe(exception, Strings.Get("Settings_ConnectionFailed")));
        }
        finally
        {
            _verifyButton.Enabled = true;
        }
    }

    private async Task OnCheckConnectionAsync()
    {
        _connectionStatus.ForeColor = Color.Gray;
        _connectionStatus.Text = Strings.Get("Common_Checking");

        var client = new BackendClient(_settings.BackendBaseUrl, _settings.OrganizationApiKey);
        // OrganizationId is non-empty here because OnVerifyAsync returns early otherwise; a false
        // result shows the failed text, whereas an exception propagates to OnVerifyAsync.
        var ok = await client.CheckOrganizationAccessAsync(_settings.OrganizationId!);

        _connectionStatus.ForeColor = ok ? Color.SeaGreen : Color.Firebrick;
        _connectionStatus.Text = Strings.Get(ok ? "Settings_ConnectionOk" : "Settings_ConnectionFailed");
    }

    private async Task OnCheckLicenseAsync()
    {
        _licenseStatus.ForeColor = Color.Gray;
        _licenseStatus.Text = Strings.Get("Settings_CheckingLicense");

        var decision = await LicenseMonitor.CheckAsync();
        // Only the Active state is green; every other state, cached or not, is shown red with the
        // formatted decision.
        _licenseStatus.ForeColor = decision.State == LicenseState.Active ? Color.SeaGreen : Color.Firebrick;
        _licenseStatus.Text = FormatLicenseDecision(decision);
    }

    private async Task OnCheckOcrBudgetAsync()
    {
        _ocrBudgetStatus.ForeColor = Color.Gray;
        _ocrBudgetStatus.Text = Strings.Get("Settings_CheckingBudget");
        try
        {
            var client = new BackendClient(_settings.BackendBaseUrl, _settings.OrganizationApiKey);
            var budget = await client.GetOcrBudgetStatusAsync();
            // A tariff in the response selects the unit-based text; without one the money-budget
            // presenter supplies both text and colour.
            if (budget.Tariff is { } tariff)
            {
                ApplyTariffStatus(tariff);
                var upgradeSentence = PluginNoticeBuilder.UpgradeSentence(budget.Upgrade);
                if (upgradeSentence is not null)
                {
                    // Appended after ApplyTariffStatus has written its text, so the upgrade
                    // sentence follows the remaining units.
                    _ocrBudgetStatus.Text += $" {upgradeSentence}";
                }
                return;
            }

            _ocrBudgetStatus.Text = MoneyBudgetPresentation.SettingsText(budget);
            _ocrBudgetStatus.ForeColor = MoneyBudgetPresentation.TextColor(budget);
        }
        catch (Exception exception)
        {
            _ocrBudgetStatus.Text = Strings.Format("Settings_OcrBudgetCheckFailedPrefix", UserFacingError.Describe(exception, Strings.Get("Settings_OcrBudgetCheckFailedFallback")));
            _ocrBudgetStatus.ForeColor = Color.Firebrick;
        }
    }

    // Дневной остаток и, если есть, месячная подписка — одной строкой.
    private void ApplyTariffStatus(OcrTariffStatus tariff)
    {
        var lines = new List<string>();
        var daily = tariff.Daily;
        // A null remaining count means no daily limit and selects the unlimited text; otherwise
        // remaining and allowance are both shown.
        lines.Add(daily.RemainingUnits is { } dailyLeft
            ? Strings.Format("Settings_OcrUnitsRemaining", dailyLeft, daily.AllowanceUnits)
            : Strings.Get("Settings_OcrUnitsUnlimitedDaily"));

        if (tariff.Monthly is { } monthly)
        {
            // Fixed yyyy-MM-dd pattern, unlike the short-date history hint.
            var paidUntil = monthly.PaidUntil.ToString("yyyy-MM-dd");
            // Expiry wins over everything else; otherwise the total passed is allowance plus
            // top-up, e.g. remaining 240, allowance 500 and top-up 100 give the arguments 240, 600
            // and the paid-until date.
            lines.Add(monthly.Expired
                ? Strings.Format("Settings_OcrMonthlySubscriptionExpired", paidUntil)
                : monthly.RemainingUnits is { } monthlyLeft
                    ? Strings.Format("Settings_OcrMonthlyUnitsRemaining", monthlyLeft, monthly.AllowanceUnits + monthly.TopupUnits, paidUntil)
                    : Strings.Format("Settings_OcrMonthlyUnlimited", paidUntil));
        }
        _ocrBudgetStatus.Text = string.Join(" ", lines);
        // Colour comes from TariffStatusPresentation independently of which texts were chosen.
        _ocrBudgetStatus.ForeColor = TariffStatusPresentation.Color(tariff);
    }

    private async Task OnCheckForUpdateAsync()
    {
        _updateStatus.ForeColor = Color.Gray;
        _updateStatus.Text = Strings.Get("Settings_CheckingForUpdate");
        try
        {
            var client = new BackendClient(_settings.BackendBaseUrl, _settings.OrganizationApiKey);
            var updater = new Infrastructure.Update.PluginUpdateService();
            var updateStatus = await updater.CheckForUpdateAsync(client);
            // When no update is available the label turns green and shows the version reported by
            // the check.
            if (!updateStatus.UpdateAvailable)
            {
                _updateStatus.Text = Strings.Format("Settings_UpdateUpToDate", updateStatus.CurrentVersion);
                _updateStatus.ForeColor = Color.SeaGreen;
                return;
            }

            _updateStatus.Text = Strings.Format("Settings_UpdateApplying", updateStatus.LatestVersion);
            // Downloads and applies into the resolved plugins directory with the same backend
            // client used for the check.
            var result = await updater.DownloadAndApplyAsync(
                client, updateStatus, Infrastructure.Update.PluginUpdateService.ResolvePluginsDirectory());

            if (result.Success)
            {
                _updateStatus.Text = Strings.Format("Settings_UpdateApplied", result.Version!);
                // The changelog, when present, goes below the applied message on its own lines
                // after a prefix line.
                if (!string.IsNullOrWhiteSpace(result.Changelog))
                    _updateStatus.Text += Environment.NewLine + Strings.Get("Settings_UpdateChangelogPrefix") + Environment.NewLine + result.Changelog;
                _updateStatus.ForeColor = Color.DarkOrange;
            }
            else
            {
                // Only the error code reaches DescribeUpdateFailure, which maps it to a localised
                // sentence.
                _updateStatus.Text = Strings.Format("Settings_UpdateFailedPrefix", DescribeUpdateFailure(result.ErrorMessage));
                _updateStatus.ForeColor = Color.Firebrick;
            }
        }
        catch (Exception exception)
        {
            _updateStatus.Text = Strings.Format("Settings_UpdateFailedPrefix", UserFacingError.Describe(exception, Strings.Get("Settings_UpdateCheckFailedFallback")));
            _updateStatus.ForeColor = Color.Firebrick;
        }
    }

    private void OnProductTypeChanging(object? sender, ChangingEventArgs e)
    {
        // EditValueChanging fires before the box changes, so Count sees the current state.
        // Example: with two boxes checked, unchecking one is allowed; with one left, the change to
        // false is cancelled. Checking a box is never blocked.
        if (!(bool)e.NewValue && _productTypes.Values.Count(box => box.Checked) == 1)
        {
            e.Cancel = true;
        }
    }

    private void OnSave()
    {
        // Out-of-range stored values survive a save unless the user actually changed the field.
        _settings.QueueRetentionDays = ChangedOrStored(_queueRetentionDays, _settings.QueueRetentionDays);
        _settings.PriceChangeWarningPercent = ChangedOrStored(_priceChangeWarningPercent, _settings.PriceChangeWarningPercent);
        _settings.SendPackagingQuantities = _sendPackagingQuantities.Checked;
        _settings.SupplierCreationOrder = _supplierOrder.SelectedIndex == 1
            ? SupplierCreationOrder.RestApiFirst
            : SupplierCreationOrder.SdkFirst;
        _settings.AllowBackendSupplierCreation = _allowBackendSupplier.Checked;
        // Folds the checked flags with bitwise OR starting from None; e.g. two checked flags A and
        // B give A | B, and with nothing checked the result is None.
        _settings.CatalogProductTypes = _productTypes
            .Where(entry => entry.Value.Checked)
            .Aggregate(CatalogProductTypes.None, (chosen, entry) => chosen | entry.Key);

        // Отказ записи на диск показываем в строке статуса, а не исключением.
        try
        {
            // Save returns the written path, which ShowSaved puts into the tooltip.
            ShowSaved(_settings.Save());
        }
        catch (Exception exception)
        {
            // Stops the timer and restores the button caption before showing the error; since the
            // error is not the saved notice, no later EndSaveFeedback call clears it.
            EndSaveFeedback();
            _saveStatus.ForeColor = Color.Firebrick;
            _saveStatus.Text = Strings.Format("Settings_SaveFailedPrefix", UserFacingError.Describe(exception, Strings.Get("Settings_SaveFailedFallback")));
        }
    }

    private void ShowSaved(string path)
    {
        _saveButton.Text = Strings.Get("Settings_SaveButtonDone");
        _saveStatus.ForeColor = Color.SeaGreen;
        _saveStatus.Text = Strings.Get("Settings_SavedNotice");
        _saveStatus.ToolTip = path;
        // Stop before Start restarts the countdown, so each repeated save gets the full interval.
        _saveFeedbackTimer.Stop();
        _saveFeedbackTimer.Interval = SaveFeedbackMilliseconds;
        _saveFeedbackTimer.Start();
    }

    private void EndSaveFeedback()
    {
        _saveFeedbackTimer.Stop();
        _saveButton.Text = Strings.Get("Common_Save");
        // Only the saved notice is cleared; a prune result or save error written since then stays
        // visible.
        if (_saveStatus.Text == Strings.Get("Settings_SavedNotice"))
        {
            _saveStatus.Text = "";
            _saveStatus.ToolTip = null;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer is a component, not a child control, so disposing the control tree does
            // not release it.
            _saveFeedbackTimer.Dispose();
        }
        base.Dispose(disposing);
    }

    private void RefreshQueueStatus()
    {
        var pending = new InvoiceImportQueue(InvoiceImportQueue.ResolvePath(_companyId, _primaryCompanyId));
        var oldest = pending.OldestPendingQueuedAtUtc;
        // Age is truncated to whole days: an item queued 2.9 days ago counts as 2; a null oldest
        // time gives 0.
        var oldestAgeDays = oldest is null ? 0 : (int)(DateTimeOffset.UtcNow - oldest.Value).TotalDays;

        _queueStatus.Text = pending.Count == 0
            ? Strings.Get("Settings_QueueEmpty")
            : Strings.Format("Settings_QueueStatus", pending.Count, oldestAgeDays);
    }

    private void OnPruneQueueNow()
    {
        var queue = new InvoiceImportQueue(InvoiceImportQueue.ResolvePath(_companyId, _primaryCompanyId));
        // Uses the number currently in the editor, saved or not. Zero skips pruning entirely,
        // removes nothing and yields the no-stale message.
        var days = Convert.ToInt32(_queueRetentionDays.Value);
        var removed = days > 0 ? queue.PruneExpired(TimeSpan.FromDays(days)) : 0;
        RefreshQueueStatus();
        // The result goes into the save status line in gray; EndSaveFeedback leaves it there
        // because it is not the saved notice.
        _saveStatus.ForeColor = Color.Gray;
        _saveStatus.Text = removed == 0
            ? Strings.Get("Settings_QueueNoStale")
            : Strings.Format("Settings_QueuePruned", removed);
    }

    private static string DescribeUpdateFailure(string? code)
    {
        // Exact codes are matched first; two signature codes share one message.
        switch (code)
        {
            case "checksum-mismatch":
                return Strings.Get("Settings_UpdateChecksumMismatch");
            case "signature-invalid":
            case "invalid-signature-encoding":
                return Strings.Get("Settings_UpdateSignatureInvalid");
        }

        // These codes carry a detail after the colon, so only the prefix is compared; null or
        // unknown codes fall through to the generic text.
        if (code is not null && code.StartsWith("archive-missing-file:"))
            return Strings.Get("Settings_UpdateArchiveIncomplete");

        if (code is not null && code.StartsWith("file-in-use:"))
            return Strings.Get("Settings_UpdateFileInUse");

        return Strings.Get("Settings_UpdateFailedFallback");
    }

    private static string FormatLicenseDecision(Infrastructure.Licensing.LicenseDecision decision)
    {
        // For an Active license a policy notice, when returned, replaces the plain active or
        // cached text.
        if (decision.State == Infrastructure.Licensing.LicenseState.Active)
        {
            // Подсказка политики доступа имеет приоритет над обычной строкой «активна» / «из кэша».
            var policyHint = Infrastructure.Licensing.LicenseAccessPolicy.Notice(decision, DateTimeOffset.UtcNow);
            return policyHint
                ?? Strings.Get(decision.IsCached ? "Settings_LicenseCached" : "Settings_LicenseActive");
        }

        // For every non-active state a configuration error is reported before the Denied check is
        // made.
        var configurationHint = Infrastructure.Licensing.LicenseAccessPolicy.ConfigurationError(decision);
        if (configurationHint is not null)
        {
            return configurationHint;
        }

        if (decision.State == Infrastructure.Licensing.LicenseState.Denied)
        {
            return string.IsNullOrEmpty(decision.Code)
                ? Strings.Get("Settings_LicenseDeniedGeneric")
                : Strings.Format("Settings_LicenseDeniedWithCode", decision.Code);
        }

        // Remaining states use the decision's own message, or the generic check-failed text when
        // it is null.
        return decision.Message ?? Strings.Get("Settings_LicenseCheckFailed");
    }
}
