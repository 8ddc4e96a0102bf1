/*
 * Builds the plugin's settings screen as four sections and a footer, seeding every editor from one
 * InvoiceSettings instance loaded for the company id given to the constructor. All handlers share
 * that instance. Activation writes the new credentials and saves them at once, while Save copies
 * the editors back into the instance and persists it. The connection, OCR budget and update checks
 * each build a BackendClient from the stored address and key, and the license check goes through
 * LicenseMonitor. IsReadyForRemoteChecks gates the budget check that runs on load, and
 * ShowActivationState sets the matching status text.
 */
using System;
using System.Threading.Tasks;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using InvoiceAI.Application.Importing;
using InvoiceAI.Application.Notices;
using InvoiceAI.Application;
using InvoiceAI.Infrastructure.Backend;
using InvoiceAI.Infrastructure.Licensing;
using InvoiceAI.Infrastructure.Settings;
using InvoiceAI.Infrastructure.Syrve;
using InvoiceAI.Infrastructure.Update;
using InvoiceAI.Presentation.Shared;
using InvoiceAI.Localization;

namespace InvoiceAI.Presentation.Settings
{
    /// <summary>
    ///     The plugin's whole setup — backend address, activation, suppliers, queue retention and updates.
    /// </summary>
    public sealed class InvoiceSettingsControl : UserControl
    {
        /// <summary>
        /// Both widths are handed to ResponsiveColumns when the constructor builds the two-column
        /// layout.
        /// </summary>
        private const int MaxContentWidth = 820;
        private const int TwoColumnMinimumWidth = 1040;

        /// <summary>
        ///     Prefers a value the operator just changed; otherwise keeps the stored one. Reading the control's
        ///     <see cref="SpinEdit.Value" /> straight back would silently rewrite old floating-point storage into
        ///     the control's integer display on every save.
        /// </summary>
        private static int ChangedOrStored(SpinEdit edit, int stored)
        {
            // Convert.ToInt32 on the decimal Value rounds, but the editor is built with
            // IsFloatValue false, so the value shown is already whole.
            int current = Convert.ToInt32(edit.Value);
            // Clamps the stored value into the editor's range so it can be compared with what the
            // editor showed when it was seeded. For example, with a stored 400 and a maximum of
            // 365 the editor shows 365. If the operator leaves it alone, current is 365, which
            // equals storedAsDisplayed, so 400 is kept. If they type 30, 30 is returned. A stored
            // -5 is displayed as 0 and survives in the same way.
            int storedAsDisplayed = Math.Min(Math.Max(stored, 0), Convert.ToInt32(edit.Properties.MaxValue));
            return current != storedAsDisplayed ? current : stored;
        }

        /// <summary>
        /// MinimumSize fixes only the height at 26. A width of 0 leaves the width to AutoSize, so
        /// the button fits its localized text.
        /// </summary>
        private static SimpleButton CreateButton(string text) => new()
        {
            Text = text,
            AutoSize = true,
            MinimumSize = new Size(0, 26),
            Margin = new Padding(0, 0, 8, 10),
        };

        /// <summary>
        /// Used for both the retention days and the price warning percent. The initial Value is
        /// clamped into 0..maximum, because the editor's range would not hold an out-of-range
        /// stored number.
        /// </summary>
        private static SpinEdit CreateDaysEdit(int value, int maximum) => new()
        {
            Width = 100,
            Properties =
            {
                IsFloatValue = false,
                MinValue = 0,
                MaxValue = maximum,
            },
            Value = Math.Min(Math.Max(value, 0), maximum),
        };

        /// <summary>
        /// Lays out two controls side by side. The first column takes 100 percent of the spare
        /// width and the second is AutoSize, so the trailing button keeps its natural width and the
        /// fill control stretches to meet it.
        /// </summary>
        private static Control InlineRow(Control fill, Control trailing)
        {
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
            // Anchoring left and right makes the fill control stretch across its percent column
            // rather than keep its default width. The 8-pixel right margin separates it from the
            // button.
            fill.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            fill.Margin = new Padding(0, 0, 8, 0);
            trailing.Anchor = AnchorStyles.Left;
            trailing.Margin = new Padding(0);
            row.Controls.Add(fill, 0, 0);
            row.Controls.Add(trailing, 1, 0);
            return row;
        }

        /// <summary>
        /// The one settings object that every handler reads and writes. OnActivateAsync and OnSave
        /// change it and call Save, so its in-memory state can run ahead of storage if a Save
        /// throws.
        /// </summary>
        private readonly InvoiceSettings _settings;
        /// <summary>
        /// The company this screen was opened for. It is compared against the stored settings to
        /// detect mismatches and is used to locate the import queue. Activation itself reads
        /// CurrentCompany.Id afresh.
        /// </summary>
        private readonly string? _companyId;

        /// <summary>
        ///     The company id the queue was originally stored under. Saving here must never strand invoices
        ///     queued under that id.
        /// </summary>
        private readonly string? _primaryCompanyId;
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
        private readonly LabelControl _queueStatus;
        private readonly LabelControl _updateStatus;

        /// <summary>
        /// The public constructor used by the host binds to the current company, uses the shared
        /// SDK identity and lets the budget check start once the control has a handle.
        /// </summary>
        public InvoiceSettingsControl()
            : this(CurrentCompany.Id, checkOnLoad: true, SdkPluginIdentityProvider.Shared) { }

        internal InvoiceSettingsControl(string? companyId, bool checkOnLoad, IPluginIdentityProvider? identity = null)
        {
            _companyId = companyId;
            // Settings are loaded before any editor is built, because every control below is
            // seeded from them.
            _settings = InvoiceSettings.Load(_companyId);
            _primaryCompanyId = _settings.LegacyStorageCompanyId;

            var connection = new SectionPanel(Strings.Get("Settings_SectionConnection"));
            _activationStatus = connection.AddStatus();
            connection.AddHint(Strings.Get("Settings_ServerLabel") + ": " + _settings.BackendBaseUrl);
            // When no identity provider is given, null is passed through, so Describe receives no
            // venue information.
            connection.AddHint(SyrveVenueSummary.Describe(identity != null ? identity.Current().Syrve : null));

            connection.AddCaption(Strings.Get("Settings_ActivationCodeLabel"));
            _activationCode = new TextEdit
            {
                Properties = { PasswordChar = '•' },
            };
            var activateButton = CreateButton(Strings.Get("Settings_ActivateButton"));
            // Each click awaits its own handler. A second click while one is running starts
            // another run, because only the verify button is disabled while it works.
            activateButton.Click += async (_, _) => await OnActivateAsync();
            connection.Add(InlineRow(_activationCode, activateButton));
            connection.AddHint(Strings.Get("Settings_ActivationCodeHint"));

            _verifyButton = CreateButton(Strings.Get("Settings_VerifyButton"));
            _verifyButton.Click += async (_, _) => await OnVerifyAsync();
            // Registered only here, because _verifyButton is a field and is disabled and
            // re-enabled around the serial checks in OnVerifyAsync.
            connection.Add(_verifyButton, containerBreak: false);

            _connectionStatus = connection.AddStatus();
            _licenseStatus = connection.AddStatus();
            _ocrBudgetStatus = connection.AddStatus();
            // A placeholder for the budget check that may run on load. ShowActivationState clears
            // it in every state that IsReadyForRemoteChecks rejects.
            _ocrBudgetStatus.Text = Strings.Get("Settings_CheckingBudget");

            var suppliers = new SectionPanel(Strings.Get("Settings_SectionSuppliers"));
            suppliers.AddCaption(Strings.Get("Settings_SupplierOrderLabel"));
            _supplierOrder = new ComboBoxEdit
            {
                Properties = { TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor },
            };
            _supplierOrder.Properties.Items.Add(Strings.Get("Settings_SupplierOrderSdkFirst"));
            _supplierOrder.Properties.Items.Add(Strings.Get("Settings_SupplierOrderRestFirst"));
            // The combo's item order must match this mapping and the reverse mapping in OnSave:
            // index 1 is RestApiFirst and anything else is SdkFirst.
            _supplierOrder.SelectedIndex = _settings.SupplierCreationOrder == SupplierCreationOrder.RestApiFirst ? 1 : 0;
            suppliers.Add(_supplierOrder);
            suppliers.AddHint(Strings.Get("Settings_SupplierOrderHint"));

            _allowBackendSupplier = new CheckEdit
            {
                Text = Strings.Get("Settings_SupplierBackendLabel"),
                Checked = _settings.AllowBackendSupplierCreation,
            };
            suppliers.Add(_allowBackendSupplier);
            suppliers.AddHint(Strings.Get("Settings_SupplierBackendHint"));

            var invoices = new SectionPanel(Strings.Get("Settings_SectionInvoices"));
            invoices.AddCaption(Strings.Get("Settings_QueueRetentionLabel"));
            _queueRetentionDays = CreateDaysEdit(_settings.QueueRetentionDays, 365);
            invoices.Add(_queueRetentionDays, containerBreak: false);
            invoices.AddHint(Strings.Get("Settings_QueueRetentionHint"));

            _queueStatus = invoices.AddStatus();
            var pruneQueueButton = CreateButton(Strings.Get("Settings_PruneQueueButton"));
            // Pruning runs synchronously on the UI thread and uses the editor's current value, not
            // the saved one.
            pruneQueueButton.Click += (_, _) => OnPruneQueueNow();
            invoices.Add(pruneQueueButton, containerBreak: false);

            invoices.AddCaption(Strings.Get("Settings_PriceWarningLabel"));
            // The percent shares the day editor factory and is capped at 1000 instead of 365.
            _priceChangeWarningPercent = CreateDaysEdit(_settings.PriceChangeWarningPercent, 1000);
            invoices.Add(_priceChangeWarningPercent, containerBreak: false);
            invoices.AddHint(Strings.Get("Settings_PriceWarningHint"));

            _sendPackagingQuantities = new CheckEdit
            {
                Text = Strings.Get("Settings_SendPackagingLabel"),
                Checked = _settings.SendPackagingQuantities,
            };
            invoices.Add(_sendPackagingQuantities);
            invoices.AddHint(Strings.Get("Settings_SendPackagingHint"));

            var updates = new SectionPanel(Strings.Get("Settings_SectionUpdates"));
            _updateStatus = updates.AddStatus();
            _updateStatus.Text = Strings.Format("Settings_UpdateCurrentVersion", PluginUpdateService.CurrentVersion);

            var checkUpdateButton = CreateButton(Strings.Get("Settings_CheckUpdateButton"));
            checkUpdateButton.Click += async (_, _) => await OnCheckForUpdateAsync();
            updates.Add(checkUpdateButton, containerBreak: false);

            var columns = new ResponsiveColumns(
                [
                    [connection, suppliers],
                    [invoices, updates],
                ],
                TwoColumnMinimumWidth,
                MaxContentWidth);

            var contentHost = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(16, 12, 16, 8),
            };
            // Only the columns live inside the scrolling host, so the footer's Save and Help
            // buttons stay visible while the sections scroll.
            contentHost.Controls.Add(columns);

            _saveStatus = new LabelControl
            {
                Dock = DockStyle.Fill,
                AutoSizeMode = LabelAutoSizeMode.Vertical,
            };
            var helpButton = CreateButton(Strings.Get("Settings_HelpButton"));
            helpButton.Click += (_, _) => PluginHelp.Show(this);
            var saveButton = CreateButton(Strings.Get("Common_Save"));
            // A new Font is built from the existing appearance font, so only the weight changes
            // and the family and size are kept.
            saveButton.Appearance.Font = new Font(saveButton.Appearance.Font, FontStyle.Bold);
            saveButton.MinimumSize = new Size(120, 0);
            saveButton.Click += (_, _) => OnSave();

            var saveRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                AutoSize = true,
                WrapContents = false,
            };
            saveRow.Controls.Add(helpButton);
            saveRow.Controls.Add(saveButton);

            var footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 54,
                Padding = new Padding(16, 10, 16, 10),
            };
            // WinForms docks the most recently added control first. The right-docked saveRow
            // therefore takes its edge before the Fill label takes what remains.
            footer.Controls.Add(_saveStatus);
            footer.Controls.Add(saveRow);

            // The same rule applies here. The footer, added last, claims the bottom edge first and
            // contentHost fills the space above it.
            Controls.Add(contentHost);
            Controls.Add(footer);

            // Both run synchronously during construction. Neither needs the network, so the screen
            // opens with queue and activation text already set.
            RefreshQueueStatus();
            ShowActivationState();

            if (checkOnLoad && IsReadyForRemoteChecks())
            {
                // BeginInvoke needs a window handle, so the check is deferred until HandleCreated.
                // It then runs on the UI thread after construction finishes and can update the
                // labels directly. The returned task is discarded, because OnCheckOcrBudgetAsync
                // catches its own failures.
                HandleCreated += (_, _) => BeginInvoke(new MethodInvoker(() =>
                {
                    _ = OnCheckOcrBudgetAsync();
                }));
            }
        }

        private bool IsReadyForRemoteChecks()
        {
            // All four conditions must hold: an organization exists, the company matches, no
            // company selection is pending, and no reactivation is needed. The same conditions
            // decide in ShowActivationState whether the budget label keeps its placeholder.
            return !string.IsNullOrEmpty(_settings.OrganizationId)
                && !_settings.HasCompanyMismatch(_companyId)
                && !_settings.RequiresCompanySelection(_companyId)
                && !_settings.NeedsCompanyReactivation();
        }

        /// <summary>
        ///     Activation and connection state — whether this restaurant is already wired to the backend, or what
        ///     still has to happen before it can be.
        /// </summary>
        private void ShowActivationState()
        {
            bool hasOrganization = !string.IsNullOrEmpty(_settings.OrganizationId);
            // Both flags require an organization, so an unactivated plugin always falls through to
            // the "not activated" branch at the end.
            bool unresolved = hasOrganization && _settings.RequiresCompanySelection(_companyId);
            bool mismatch = hasOrganization && _settings.HasCompanyMismatch(_companyId);

            // The branches are checked in priority order and the first match returns. If a pending
            // company selection and a mismatch are both true, only the selection message is shown.
            if (unresolved)
            {
                _activationStatus.Text = Strings.Get("Settings_CompanySelectionRequired");
                _activationStatus.ForeColor = Color.Firebrick;
                _ocrBudgetStatus.Text = string.Empty;
                return;
            }

            if (mismatch)
            {
                _activationStatus.Text = Strings.Get("Settings_CompanyMismatch");
                _activationStatus.ForeColor = Color.Firebrick;
                _ocrBudgetStatus.Text = string.Empty;
                return;
            }

            // This branch keeps the "already activated" wording but appends the reactivation
            // request, and it still shows the warning color.
            if (hasOrganization && _settings.NeedsCompanyReactivation())
            {
                _activationStatus.Text = Strings.Get("Settings_AlreadyActivated") + " " + Strings.Get("Settings_NeedsCompanyReactivation");
                _activationStatus.ForeColor = Color.Firebrick;
                _ocrBudgetStatus.Text = string.Empty;
                return;
            }

            // This is the only branch that leaves the budget label alone. Its placeholder stays
            // until the deferred check replaces it.
            if (hasOrganization)
            {
                _activationStatus.Text = Strings.Get("Settings_AlreadyActivated");
                _activationStatus.ForeColor = Color.SeaGreen;
                return;
            }

            _ocrBudgetStatus.Text = string.Empty;
            _activationStatus.Text = Strings.Get("Settings_NotActivatedYet");
            _activationStatus.ForeColor = Color.DarkOrange;
            // A load error is surfaced in the footer only when there is no organization. In the
            // activated branches it is not shown.
            if (!string.IsNullOrEmpty(_settings.LoadError))
            {
                _saveStatus.Text = _settings.LoadError!;
            }
        }

        private async Task OnActivateAsync()
        {
            // The code is trimmed before use, so surrounding spaces pasted along with it are not
            // sent.
            string code = _activationCode.Text.Trim();
            if (string.IsNullOrWhiteSpace(code))
            {
                _activationStatus.Text = Strings.Get("Settings_EnterActivationCode");
                return;
            }

            // The activated company is taken from CurrentCompany.Id, not _companyId, so activation
            // is refused when the host has no company selected.
            if (string.IsNullOrEmpty(CurrentCompany.Id))
            {
                _activationStatus.Text = Strings.Get("Settings_CompanySelectionRequired");
                return;
            }

            _activationStatus.Text = Strings.Get("Settings_Activating");
            try
            {
                // No organization key exists before activation, so the client is created with an
                // empty one.
                var client = new BackendClient(_settings.BackendBaseUrl, organizationApiKey: string.Empty);
                PluginActivationResult result = await client.ActivatePluginAsync(code, _settings.TerminalUid, Environment.MachineName);

                // Both an organization id and an access token are required. Throwing here, before
                // any assignment, sends the message to the catch below and leaves _settings
                // unchanged.
                if (string.IsNullOrWhiteSpace(result.OrganizationId) || string.IsNullOrWhiteSpace(result.AccessToken))
                {
                    throw new InvalidOperationException(Strings.Get("Settings_NoActivationData"));
                }

                _settings.OrganizationId = result.OrganizationId;
                _settings.OrganizationApiKey = result.AccessToken;
                _settings.ActivatedCompanyId = CurrentCompany.Id;
                // The confirmation time moves forward only when the returned license is Active.
                // Any other state keeps the previous timestamp, while the expiration is always
                // overwritten.
                _settings.LastLicenseConfirmedAt = result.License.State == LicenseState.Active ? DateTimeOffset.UtcNow : _settings.LastLicenseConfirmedAt;
                _settings.LastLicenseExpiration = result.License.Expiration;
                // The credentials are persisted before the code field is cleared and before
                // LicenseMonitor.Start runs.
                _settings.Save();

                _activationCode.Text = string.Empty;
                LicenseMonitor.Start();
                _activationStatus.ForeColor = Color.SeaGreen;
                _activationStatus.Text = string.IsNullOrWhiteSpace(result.Organization)
                    ? Strings.Get("Settings_ActivatedGeneric")
                    : Strings.Format("Settings_ActivatedForOrg", result.Organization);
                _licenseStatus.Text = FormatLicenseDecision(result.License);
            }
            catch (Exception ex)
            {
                // Any failure lands here, including the missing-data exception above and errors
                // thrown by Save. UserFacingError supplies the fallback text when the exception
                // has nothing better to show.
                _activationStatus.ForeColor = Color.Firebrick;
                _activationStatus.Text = Strings.Format(
                    "Settings_ActivationFailedPrefix",
                    UserFacingError.Describe(ex, Strings.Get("Settings_ActivationFailedFallback")));
            }
        }

        private async Task OnVerifyAsync()
        {
            // Without an organization the connection and license calls have nothing to check, so
            // the handler stops before disabling the button.
            if (string.IsNullOrEmpty(_settings.OrganizationId))
            {
                _connectionStatus.ForeColor = Color.DarkOrange;
                _connectionStatus.Text = Strings.Get("Settings_NotActivatedYet");
                return;
            }

            // The three checks stay strictly serial.
            _verifyButton.Enabled = false;
            // Each check is awaited before the next one starts, and an exception stops the rest of
            // the sequence. OnCheckOcrBudgetAsync handles its own errors, so anything caught below
            // comes from the connection or license check.
            try
            {
                await OnCheckConnectionAsync();
                await OnCheckLicenseAsync();
                await OnCheckOcrBudgetAsync();
            }
            catch (Exception ex)
            {
                _connectionStatus.ForeColor = Color.Firebrick;
                _connectionStatus.Text = Strings.Format(
                    "Settings_OcrBudgetCheckFailedPrefix",
                    UserFacingError.Describe(ex, Strings.Get("Settings_ConnectionFailed")));
            }
            finally
            {
                // The button is re-enabled whether the checks succeed or fail.
                _verifyButton.Enabled = true;
            }
        }

        private async Task OnCheckConnectionAsync()
        {
            _connectionStatus.ForeColor = Color.Gray;
            _connectionStatus.Text = Strings.Get("Common_Checking");

            var client = new BackendClient(_settings.BackendBaseUrl, _settings.OrganizationApiKey);
            // The null-forgiving operator relies on OnVerifyAsync, the only caller, having already
            // rejected an empty OrganizationId.
            bool ok = await client.CheckOrganizationAccessAsync(_settings.OrganizationId!);

            _connectionStatus.ForeColor = ok ? Color.SeaGreen : Color.Firebrick;
            _connectionStatus.Text = Strings.Get(ok ? "Settings_ConnectionOk" : "Settings_ConnectionFailed");
        }

        private async Task OnCheckLicenseAsync()
        {
            _licenseStatus.ForeColor = Color.Gray;
            _licenseStatus.Text = Strings.Get("Settings_CheckingLicense");

            // The license label is the only one updated from LicenseMonitor instead of a direct
            // backend call.
            LicenseDecision decision = await LicenseMonitor.CheckAsync();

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
                OcrBudgetStatus status = await client.GetOcrBudgetStatusAsync();

                // A backend that understands billing reports its own numbers; legacy daily-dollar status survives
                // only for servers that predate the tariff.
                if (status.Tariff is OcrTariffStatus tariff)
                {
                    ApplyTariffStatus(tariff);
                    // The upgrade sentence is appended after ApplyTariffStatus has set the text,
                    // so the order of these two steps matters.
                    string? upgrade = PluginNoticeBuilder.UpgradeSentence(status.Upgrade);
                    if (upgrade is not null)
                    {
                        _ocrBudgetStatus.Text += " " + upgrade;
                    }
                    return;
                }

                if (status.Unlimited)
                {
                    _ocrBudgetStatus.Text = Strings.Format("Settings_OcrBudgetUnlimited", status.SpentTodayUsd);
                    _ocrBudgetStatus.ForeColor = Color.SeaGreen;
                    return;
                }

                // A missing remaining amount counts as zero, which gives the red color below.
                double remaining = status.RemainingTodayUsd ?? 0;
                _ocrBudgetStatus.Text = Strings.Format(
                    "Settings_OcrBudgetStatus",
                    remaining,
                    status.DailyBudgetUsd,
                    status.SpentTodayUsd);

                // For example, a budget of 10 with 2 remaining gives a share of 0.2, which is
                // orange, and 3 remaining gives 0.3, which is green. Zero or less remaining is
                // always red. A budget of 0 forces the share to 0, so any positive remainder shows
                // orange.
                double share = status.DailyBudgetUsd > 0 ? remaining / status.DailyBudgetUsd : 0;
                _ocrBudgetStatus.ForeColor = remaining <= 0
                    ? Color.Firebrick
                    : share <= 0.2 ? Color.DarkOrange : Color.SeaGreen;
            }
            catch (Exception ex)
            {
                _ocrBudgetStatus.Text = Strings.Format(
                    "Settings_OcrBudgetCheckFailedPrefix",
                    UserFacingError.Describe(ex, Strings.Get("Settings_OcrBudgetCheckFailedFallback")));
                _ocrBudgetStatus.ForeColor = Color.Firebrick;
            }
        }

        private void ApplyTariffStatus(OcrTariffStatus tariff)
        {
            OcrDailyTariffStatus daily = tariff.Daily;
            // A null RemainingUnits means the daily allowance has no limit, so the unlimited text
            // is used instead of remaining and allowance figures.
            string text = daily.RemainingUnits is int remaining
                ? Strings.Format("Settings_OcrUnitsRemaining", remaining, daily.AllowanceUnits)
                : Strings.Get("Settings_OcrUnitsUnlimitedDaily");

            if (tariff.Monthly is OcrMonthlyTariffStatus monthly)
            {
                string paidUntil = monthly.PaidUntil.ToString("yyyy-MM-dd");
                // Expiry takes precedence over remaining units. The total passed is allowance plus
                // top-up: an allowance of 500, a top-up of 100 and 420 remaining yields 420
                // against 600. A null remainder on a subscription that has not expired selects the
                // unlimited wording.
                string monthlyPart = monthly.Expired
                    ? Strings.Format("Settings_OcrMonthlySubscriptionExpired", paidUntil)
                    : monthly.RemainingUnits is int monthlyRemaining
                        ? Strings.Format(
                            "Settings_OcrMonthlyUnitsRemaining",
                            monthlyRemaining,
                            monthly.AllowanceUnits + monthly.TopupUnits,
                            paidUntil)
                        : Strings.Format("Settings_OcrMonthlyUnlimited", paidUntil);
                text += " " + monthlyPart;
            }

            _ocrBudgetStatus.Text = text;
            // The color comes from TariffStatusPresentation for the whole tariff, not from either
            // part's text.
            _ocrBudgetStatus.ForeColor = TariffStatusPresentation.Color(tariff);
        }

        private async Task OnCheckForUpdateAsync()
        {
            _updateStatus.ForeColor = Color.Gray;
            _updateStatus.Text = Strings.Get("Settings_CheckingForUpdate");

            try
            {
                var client = new BackendClient(_settings.BackendBaseUrl, _settings.OrganizationApiKey);
                // The check and the download use the same client and updater, and the status from
                // the check is passed on so the download acts on exactly what was found.
                var updater = new PluginUpdateService();
                PluginUpdateStatus status = await updater.CheckForUpdateAsync(client);

                if (!status.UpdateAvailable)
                {
                    _updateStatus.Text = Strings.Format("Settings_UpdateUpToDate", status.CurrentVersion);
                    _updateStatus.ForeColor = Color.SeaGreen;
                    return;
                }

                // This text is shown while DownloadAndApplyAsync runs. It is replaced by the
                // success or failure text below.
                _updateStatus.Text = Strings.Format("Settings_UpdateApplying", status.LatestVersion!);

                PluginUpdateResult result = await updater.DownloadAndApplyAsync(
                    client,
                    status,
                    PluginUpdateService.ResolvePluginsDirectory());

                // A failed result arrives as an error code rather than an exception, so it is
                // translated by DescribeUpdateFailure. Exceptions go to the catch block instead.
                if (result.Success)
                {
                    _updateStatus.Text = Strings.Format("Settings_UpdateApplied", result.Version!);
                    if (!string.IsNullOrWhiteSpace(result.Changelog))
                    {
                        _updateStatus.Text += Environment.NewLine + Strings.Get("Settings_UpdateChangelogPrefix")
                            + Environment.NewLine + result.Changelog;
                    }
                    _updateStatus.ForeColor = Color.DarkOrange;
                    return;
                }

                _updateStatus.Text = Strings.Format("Settings_UpdateFailedPrefix", DescribeUpdateFailure(result.ErrorMessage));
                _updateStatus.ForeColor = Color.Firebrick;
            }
            catch (Exception ex)
            {
                _updateStatus.Text = Strings.Format(
                    "Settings_UpdateFailedPrefix",
                    UserFacingError.Describe(ex, Strings.Get("Settings_UpdateCheckFailedFallback")));
                _updateStatus.ForeColor = Color.Firebrick;
            }
        }

        private void OnSave()
        {
            // The two spin editors go through ChangedOrStored so untouched values keep their
            // stored form. The check boxes and the combo are copied directly.
            _settings.QueueRetentionDays = ChangedOrStored(_queueRetentionDays, _settings.QueueRetentionDays);
            _settings.PriceChangeWarningPercent = ChangedOrStored(_priceChangeWarningPercent, _settings.PriceChangeWarningPercent);
            _settings.SendPackagingQuantities = _sendPackagingQuantities.Checked;
            // Activation fields are not touched here. Save persists whatever activation state
            // _settings already holds.
            _settings.SupplierCreationOrder = _supplierOrder.SelectedIndex == 1 ? SupplierCreationOrder.RestApiFirst : SupplierCreationOrder.SdkFirst;
            _settings.AllowBackendSupplierCreation = _allowBackendSupplier.Checked;

            try
            {
                _saveStatus.ForeColor = Color.SeaGreen;
                // The footer message is built from the value that Save returns. If Save throws,
                // the values copied above stay in _settings.
                _saveStatus.Text = Strings.Format("Settings_SavedPrefix", _settings.Save());
            }
            catch (Exception ex)
            {
                _saveStatus.ForeColor = Color.Firebrick;
                _saveStatus.Text = Strings.Format(
                    "Settings_SaveFailedPrefix",
                    UserFacingError.Describe(ex, Strings.Get("Settings_SaveFailedFallback")));
            }
        }

        private void RefreshQueueStatus()
        {
            // A new queue is built on every refresh from the current and original company ids, and
            // its count and oldest pending time are read.
            var queue = new InvoiceImportQueue(InvoiceImportQueue.ResolvePath(_companyId, _primaryCompanyId));
            DateTimeOffset? oldest = queue.OldestPendingQueuedAtUtc;
            // TotalDays is truncated by the int cast, so an item queued 2.9 days ago reports 2. A
            // missing timestamp reports 0.
            int oldestDays = oldest is { } value ? (int)(DateTimeOffset.UtcNow - value).TotalDays : 0;
            _queueStatus.Text = queue.Count == 0
                ? Strings.Get("Settings_QueueEmpty")
                : Strings.Format("Settings_QueueStatus", queue.Count, oldestDays);
        }

        /// <summary>
        ///     Applies the retention window being edited immediately, without waiting for Save.
        /// </summary>
        private void OnPruneQueueNow()
        {
            var queue = new InvoiceImportQueue(InvoiceImportQueue.ResolvePath(_companyId, _primaryCompanyId));
            // The value is read from the editor without ChangedOrStored and is not saved. Pruning
            // uses what is on screen even if Save is never pressed.
            int days = Convert.ToInt32(_queueRetentionDays.Value);
            // A retention of 0 skips pruning and reports that nothing is stale. For example, 30
            // days removes entries older than TimeSpan.FromDays(30).
            int pruned = days > 0 ? queue.PruneExpired(TimeSpan.FromDays(days)) : 0;
            // The queue status is refreshed before the footer message so both reflect the pruned
            // queue.
            RefreshQueueStatus();
            _saveStatus.ForeColor = Color.Gray;
            _saveStatus.Text = pruned == 0
                ? Strings.Get("Settings_QueueNoStale")
                : Strings.Format("Settings_QueuePruned", pruned);
        }

        private static string DescribeUpdateFailure(string? code)
        {
            // Exact codes are matched first. A null code matches no case and fails both prefix
            // tests, because the null-conditional comparison with true is false, so it reaches the
            // generic fallback.
            switch (code)
            {
                case "checksum-mismatch":
                    return Strings.Get("Settings_UpdateChecksumMismatch");

                case "signature-invalid":
                case "invalid-signature-encoding":
                    return Strings.Get("Settings_UpdateSignatureInvalid");
            }

            // These codes carry details after the colon, so only the prefix is compared,
            // ordinally, and the detail is not shown.
            if (code?.StartsWith("archive-missing-file:", StringComparison.Ordinal) == true)
            {
                return Strings.Get("Settings_UpdateArchiveIncomplete");
            }

            if (code?.StartsWith("file-in-use:", StringComparison.Ordinal) == true)
            {
                return Strings.Get("Settings_UpdateFileInUse");
            }

            return Strings.Get("Settings_UpdateFailedFallback");
        }

        /// <summary>
        ///     Shared wording for a license decision.
        /// </summary>
        private static string FormatLicenseDecision(LicenseDecision decision)
        {
            if (decision.State == LicenseState.Active)
            {
                // For an active license, a notice from LicenseAccessPolicy for the current time
                // takes priority. Only when it returns null does the text fall back to the cached
                // or live wording.
                string activeLabel = LicenseAccessPolicy.Notice(decision, DateTimeOffset.UtcNow)
                    ?? Strings.Get(decision.IsCached ? "Settings_LicenseCached" : "Settings_LicenseActive");
                return activeLabel;
            }

            if (decision.State == LicenseState.Denied)
            {
                // A denial includes its code only when one was returned.
                return string.IsNullOrEmpty(decision.Code)
                    ? Strings.Get("Settings_LicenseDeniedGeneric")
                    : Strings.Format("Settings_LicenseDeniedWithCode", decision.Code);
            }

            // Any state other than Active or Denied shows the decision's own message, or a generic
            // check-failed text when the message is null.
            return decision.Message ?? Strings.Get("Settings_LicenseCheckFailed");
        }
    }
}
