/*
 * Asks the user for the name, taxpayer identification number and code of a new supplier card in a
 * fixed-size modal form. The name is prefilled from a suggestion and is the only required field.
 * The caller shows the form it gets from Create and, on an OK result, reads the three trimmed
 * values from the public properties.
 */
using System;
using DevExpress.XtraEditors;
using InvoiceAI.Localization;

namespace InvoiceAI.Presentation.Import
{
    /// <summary>Eslesmeyen tedarikci icin yeni kartin ad + temel alanlari. Kullanici onayi zorunlu.</summary>
    internal sealed class SupplierCreationDialog : System.Windows.Forms.Form
    {
        private readonly DevExpress.XtraEditors.TextEdit _name;
        private readonly DevExpress.XtraEditors.TextEdit _taxpayerId;
        private readonly DevExpress.XtraEditors.TextEdit _code;

        private SupplierCreationDialog(string suggestedName)
        {
            Text = Strings.Get("SupplierCreate_Title");
            Width = 550;
            Height = 245;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;

            Controls.Add(new LabelControl { Left = 16, Top = 24, Text = Strings.Get("Common_NameLabel") });
            // A null suggestion gives an empty name box rather than an error.
            _name = new DevExpress.XtraEditors.TextEdit { Left = 150, Top = 20, Width = 365, Text = suggestedName ?? string.Empty };
            Controls.Add(_name);

            Controls.Add(new LabelControl { Left = 16, Top = 62, Text = Strings.Get("SupplierCreate_TaxpayerIdLabel") });
            _taxpayerId = new DevExpress.XtraEditors.TextEdit { Left = 150, Top = 58, Width = 220 };
            Controls.Add(_taxpayerId);

            Controls.Add(new LabelControl { Left = 16, Top = 100, Text = Strings.Get("SupplierCreate_CodeLabel") });
            _code = new DevExpress.XtraEditors.TextEdit { Left = 150, Top = 96, Width = 220 };
            Controls.Add(_code);

            var create = new SimpleButton { Text = Strings.Get("Common_Create"), Left = 304, Top = 150, Width = 100 };
            // Create has no DialogResult of its own, so the form stays open until Confirm accepts
            // the input. Cancel closes directly with DialogResult.Cancel, and Enter and Escape map
            // to these two buttons.
            create.Click += (sender, args) => Confirm();
            var cancel = new SimpleButton { Text = Strings.Get("Common_Cancel"), Left = 412, Top = 150, Width = 103, DialogResult = System.Windows.Forms.DialogResult.Cancel };
            Controls.Add(create);
            Controls.Add(cancel);
            AcceptButton = create;
            CancelButton = cancel;
        }

        /// <summary>
        /// All three values are trimmed of surrounding white space, and only SupplierName is
        /// validated before OK.
        /// </summary>
        public string SupplierName => _name.Text?.Trim();
        public string TaxpayerIdNumber => _taxpayerId.Text?.Trim();
        public string SupplierCode => _code.Text?.Trim();

        public static SupplierCreationDialog Create(string suggestedName) => new SupplierCreationDialog(suggestedName);

        private void Confirm()
        {
            // A name made only of spaces counts as empty, so the warning is shown and the dialog
            // stays open for correction.
            if (string.IsNullOrWhiteSpace(SupplierName))
            {
                System.Windows.Forms.MessageBox.Show(this, Strings.Get("SupplierCreate_NameRequired"), "Invoice AI", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }
            DialogResult = System.Windows.Forms.DialogResult.OK;
        }
    }
}
