/*
 * Modal dialog that collects a new supplier's name, taxpayer ID and code, with the name prefilled
 * from a suggestion. The Create button has no dialog result of its own, so its click runs a check
 * first. While the name is blank, the check shows a warning and keeps the dialog open; otherwise
 * it closes the dialog with OK. Values are read through trimmed properties after the dialog
 * closes.
 */
using System;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using InvoiceAI.Localization;

namespace InvoiceAI.Presentation.Import
{
    internal sealed class SupplierCreationDialog : Form
    {
        private readonly TextEdit _name;
        private readonly TextEdit _taxpayerId;
        private readonly TextEdit _code;

        private SupplierCreationDialog(string suggestedName)
        {
            Text = Strings.Get("SupplierCreate_Title");
            Width = 550;
            Height = 245;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;

            Controls.Add(new LabelControl { Left = 16, Top = 24, Text = Strings.Get("Common_NameLabel") });
            _name = new TextEdit { Left = 150, Top = 20, Width = 365, Text = suggestedName ?? "" };
            Controls.Add(_name);
            Controls.Add(new LabelControl { Left = 16, Top = 62, Text = Strings.Get("SupplierCreate_TaxpayerIdLabel") });
            _taxpayerId = new TextEdit { Left = 150, Top = 58, Width = 220 };
            Controls.Add(_taxpayerId);
            Controls.Add(new LabelControl { Left = 16, Top = 100, Text = Strings.Get("SupplierCreate_CodeLabel") });
            _code = new TextEdit { Left = 150, Top = 96, Width = 220 };
            Controls.Add(_code);

            var ok = new SimpleButton { Text = Strings.Get("Common_Create"), Left = 304, Top = 150, Width = 100 };
            // Enter goes through this same check, since this button is also the accept button.
            ok.Click += (_, _) => Confirm();
            var cancel = new SimpleButton { Text = Strings.Get("Common_Cancel"), Left = 412, Top = 150, Width = 103, DialogResult = DialogResult.Cancel };
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Trimmed on each read, so a name of only spaces reads as empty.
        /// </summary>
        public string SupplierName => _name.Text?.Trim();
        public string TaxpayerIdNumber => _taxpayerId.Text?.Trim();
        public string SupplierCode => _code.Text?.Trim();

        /// <summary>
        /// Only builds the form; showing it is left to the caller.
        /// </summary>
        public static SupplierCreationDialog Create(string suggestedName) => new SupplierCreationDialog(suggestedName);

        private void Confirm()
        {
            if (string.IsNullOrWhiteSpace(SupplierName))
            {
                MessageBox.Show(this, Strings.Get("SupplierCreate_NameRequired"), "Invoice AI", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Setting DialogResult on a modal form closes it.
            DialogResult = DialogResult.OK;
        }
    }
}
