/*
 * Collects the name, group, unit and type for a new product based on a parsed invoice line. A
 * warning row is shown when a similar catalog product was found. Fields are placed with a running
 * `top` offset, and the form height is set to match whether the warning is present. The Create
 * button runs `Confirm`, which returns OK only when every field is filled. The caller then reads
 * the entered values from the public properties.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using InvoiceAI.Domain;
using InvoiceAI.Infrastructure.Syrve;
using Resto.Data;
using AppStrings = InvoiceAI.Localization.Strings;

namespace InvoiceAI.Presentation.Import
{
    internal sealed class ProductCreationDialog : Form
    {
        private readonly DevExpress.XtraEditors.TextEdit _name;
        private readonly DevExpress.XtraEditors.ComboBoxEdit _group;
        private readonly DevExpress.XtraEditors.ComboBoxEdit _unit;
        private readonly DevExpress.XtraEditors.ComboBoxEdit _type;
        private readonly ProductCreationOptions _options;

        private ProductCreationDialog(ParsedLine line, CatalogProduct nearest, int nearestScore, ProductCreationOptions options)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
            Text = AppStrings.Get("ProductCreate_Title");
            Width = 620;
            // For example, the height is 286 without a nearest product and 331 with one. The extra
            // 45 pixels make room for the warning row.
            Height = (nearest == null ? 250 : 295) + 36;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;

            // Each field row moves `top` down by 36. The warning row moves it by 48, and the type
            // row leaves a 48-pixel gap before the buttons.
            int top = 16;
            if (nearest != null)
            {
                var warning = new DevExpress.XtraEditors.LabelControl
                {
                    Left = 16,
                    Top = top,
                    Width = 570,
                    Height = 38,
                    AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal,
                    Text = AppStrings.Format("ProductCreate_SimilarWarning", nearest.Name, nearestScore)
                };
                warning.Appearance.ForeColor = System.Drawing.Color.FromArgb(176, 96, 0);
                Controls.Add(warning);
                top += 48;
            }

            Controls.Add(new DevExpress.XtraEditors.LabelControl { Left = 16, Top = top + 4, Text = AppStrings.Get("Common_NameLabel") });
            // With no line, the name starts empty.
            _name = new DevExpress.XtraEditors.TextEdit { Left = 145, Top = top, Width = 440, Text = line?.Name ?? "" };
            Controls.Add(_name);
            top += 36;

            Controls.Add(new DevExpress.XtraEditors.LabelControl { Left = 16, Top = top + 4, Text = AppStrings.Get("Common_GroupLabel") });
            _group = NewCombo(145, top, 440);
            foreach (var group in _options.Groups) _group.Properties.Items.Add(group);
            Controls.Add(_group);
            top += 36;

            Controls.Add(new DevExpress.XtraEditors.LabelControl { Left = 16, Top = top + 4, Text = AppStrings.Get("Common_UnitLabel") });
            _unit = NewCombo(145, top, 250);
            foreach (var unit in _options.Units) _unit.Properties.Items.Add(unit);
            // Preselects a unit whose local name matches the line's unit, ignoring case. If
            // nothing matches, or there is no line, no unit is selected, and `Confirm` will ask
            // the user to choose one.
            var preferredUnit = _options.Units.FirstOrDefault(item => string.Equals(item.NameLocal, line?.Unit, StringComparison.OrdinalIgnoreCase));
            if (preferredUnit != null) _unit.SelectedIndex = _unit.Properties.Items.IndexOf(preferredUnit);
            Controls.Add(_unit);
            top += 36;

            Controls.Add(new DevExpress.XtraEditors.LabelControl { Left = 16, Top = top + 4, Text = AppStrings.Get("ProductCreate_TypeLabel") });
            _type = NewCombo(145, top, 250);
            foreach (var type in _options.Types) _type.Properties.Items.Add(type);
            _type.SelectedIndex = 0;
            Controls.Add(_type);
            top += 48;

            var create = new DevExpress.XtraEditors.SimpleButton { Text = AppStrings.Get("Common_Create"), Left = 380, Top = top, Width = 100 };
            // Create has no `DialogResult` of its own. Both a click and Enter, through
            // `AcceptButton`, go through `Confirm` validation first.
            create.Click += (sender, args) => Confirm();
            var cancel = new DevExpress.XtraEditors.SimpleButton { Text = AppStrings.Get("Common_Cancel"), Left = 486, Top = top, Width = 100, DialogResult = DialogResult.Cancel };
            Controls.Add(create);
            Controls.Add(cancel);
            AcceptButton = create;
            CancelButton = cancel;
        }

        /// <summary>
        /// Surrounding spaces are removed. A null text gives null.
        /// </summary>
        public string EnteredProductName => _name.Text?.Trim();
        /// <summary>
        /// Each of these three properties returns null when the combo's current item is not of the
        /// expected type, for example when nothing is selected.
        /// </summary>
        public ProductGroup Group => _group.SelectedItem as ProductGroup;
        public MeasureUnit Unit => _unit.SelectedItem as MeasureUnit;
        public ProductType Type => _type.SelectedItem as ProductType;

        public static ProductCreationDialog Create(ParsedLine line, CatalogProduct nearest, int nearestScore, ProductCreationOptions options) => new ProductCreationDialog(line, nearest, nearestScore, options);

        private static DevExpress.XtraEditors.ComboBoxEdit NewCombo(int left, int top, int width)
        {
            var combo = new DevExpress.XtraEditors.ComboBoxEdit { Left = left, Top = top, Width = width };
            // The `Standard` edit style lets the user type in the combo box as well as pick from
            // the list.
            combo.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.Standard;
            return combo;
        }

        private void Confirm()
        {
            // A name made only of whitespace counts as empty.
            if (string.IsNullOrWhiteSpace(EnteredProductName))
            {
                MessageBox.Show(this, AppStrings.Get("ProductCreate_NameRequired"), "Invoice AI", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // All three choices are required, and a single combined message covers any of them
            // being missing.
            if (Group == null || Unit == null || Type == null)
            {
                MessageBox.Show(this, AppStrings.Get("ProductCreate_FieldsRequired"), "Invoice AI", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            DialogResult = DialogResult.OK;
        }
    }
}
