/*
 * Collects a name, group, measure unit and product type for a new catalog product in a fixed-size
 * modal form built entirely in code. The constructor lays out the controls from top to bottom
 * using a running vertical offset. It prefills the name and unit from the parsed invoice line and
 * fills the three combo boxes from the supplied options. When a near match already exists, a
 * warning naming it and its score sits above the fields. Callers get the form through Create, show
 * it, and on an OK result read the four public properties, which Confirm has already checked.
 */
using System;
using System.Drawing;
using DevExpress.XtraEditors;
using Resto.Data;
using InvoiceAI.Domain;
using InvoiceAI.Infrastructure.Syrve;
using InvoiceAI.Localization;

namespace InvoiceAI.Presentation.Import
{
    /// <summary>
    /// Syrve 'ProductSaveDTO' isteni akitmak icin gereken 4 referansi tek pencereden toplar.
    /// </summary>
    internal sealed class ProductCreationDialog : System.Windows.Forms.Form
    {
        private readonly DevExpress.XtraEditors.TextEdit _name;
        private readonly DevExpress.XtraEditors.ComboBoxEdit _group;
        private readonly DevExpress.XtraEditors.ComboBoxEdit _unit;
        private readonly DevExpress.XtraEditors.ComboBoxEdit _type;
        private readonly ProductCreationOptions _options;

        /// <summary>
        /// line and nearest may be null, but options is required and a null value throws
        /// ArgumentNullException. nearestScore appears only in the warning text, so it is ignored
        /// when nearest is null.
        /// </summary>
        private ProductCreationDialog(ParsedLine line, CatalogProduct nearest, int nearestScore, ProductCreationOptions options)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));

            Text = Strings.Get("ProductCreate_Title");
            Width = 620;
            // The extra 45 pixels make room for the warning row: with a near match the height is
            // 295 + 36 = 331, and without one it is 250 + 36 = 286.
            Height = (nearest == null ? 250 : 295) + 36;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;

            // Running vertical position. Each field row moves it down by 36 and the warning by 48,
            // so every later row shifts down when the warning is present.
            int top = 16;
            if (nearest != null)
            {
                var warning = new LabelControl
                {
                    Left = 16,
                    Top = top,
                    Width = 570,
                    Height = 38,
                    AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None,
                    Text = Strings.Format("ProductCreate_SimilarWarning", nearest.Name, nearestScore),
                };
                warning.Appearance.ForeColor = Color.FromArgb(176, 96, 0);
                Controls.Add(warning);
                top += 48;
            }

            // Each label sits 4 pixels below its editor's top so that its text lines up with the
            // editor's text.
            Controls.Add(new LabelControl { Left = 16, Top = top + 4, Text = Strings.Get("Common_NameLabel") });
            _name = new DevExpress.XtraEditors.TextEdit { Left = 145, Top = top, Width = 440, Text = line?.Name ?? string.Empty };
            Controls.Add(_name);
            top += 36;

            Controls.Add(new LabelControl { Left = 16, Top = top + 4, Text = Strings.Get("Common_GroupLabel") });
            _group = NewCombo(145, top, 440);
            foreach (var group in _options.Groups)
                _group.Properties.Items.Add(group);
            Controls.Add(_group);
            top += 36;

            Controls.Add(new LabelControl { Left = 16, Top = top + 4, Text = Strings.Get("Common_UnitLabel") });
            _unit = NewCombo(145, top, 250);
            foreach (var unit in _options.Units)
                _unit.Properties.Items.Add(unit);
            // Preselects the unit whose local name equals the invoice line's unit text, ignoring
            // case. If none matches, the combo starts empty and Confirm will require a choice.
            var sameUnit = System.Linq.Enumerable.FirstOrDefault(
                _options.Units, unit => string.Equals(unit.NameLocal, line?.Unit, StringComparison.OrdinalIgnoreCase));
            if (sameUnit != null)
                _unit.SelectedIndex = _unit.Properties.Items.IndexOf(sameUnit);
            Controls.Add(_unit);
            top += 36;

            Controls.Add(new LabelControl { Left = 16, Top = top + 4, Text = Strings.Get("ProductCreate_TypeLabel") });
            _type = NewCombo(145, top, 250);
            foreach (var type in _options.Types)
                _type.Properties.Items.Add(type);
            // The first option type is preselected, so the type combo normally starts filled while
            // group and unit may not.
            _type.SelectedIndex = 0;
            Controls.Add(_type);
            top += 48;

            var create = new SimpleButton { Text = Strings.Get("Common_Create"), Left = 380, Top = top, Width = 100 };
            // The create button has no DialogResult of its own, so Confirm decides whether the
            // form closes and invalid input leaves it open. Enter reaches the same path through
            // AcceptButton.
            create.Click += (sender, args) => Confirm();
            // Cancel carries DialogResult.Cancel, so it closes the form without running Confirm;
            // as CancelButton it also answers Escape.
            var cancel = new SimpleButton { Text = Strings.Get("Common_Cancel"), Left = 486, Top = top, Width = 100, DialogResult = System.Windows.Forms.DialogResult.Cancel };
            Controls.Add(create);
            Controls.Add(cancel);
            AcceptButton = create;
            CancelButton = cancel;
        }

        /// <summary>Faturadaki ad aynen aktarilmali; sadece bosluk temizlenir.</summary>
        public string EnteredProductName => _name.Text?.Trim();
        /// <summary>
        /// Each cast gives null when nothing is selected or the selection is not of the expected
        /// type, and Confirm treats that as a missing field.
        /// </summary>
        public ProductGroup Group => _group.SelectedItem as ProductGroup;
        public MeasureUnit Unit => _unit.SelectedItem as MeasureUnit;
        public ProductType Type => _type.SelectedItem as ProductType;

        public static ProductCreationDialog Create(ParsedLine line, CatalogProduct nearest, int nearestScore, ProductCreationOptions options)
            => new ProductCreationDialog(line, nearest, nearestScore, options);

        private static DevExpress.XtraEditors.ComboBoxEdit NewCombo(int left, int top, int width)
        {
            var combo = new DevExpress.XtraEditors.ComboBoxEdit
            {
                Left = left,
                Top = top,
                Width = width,
            };
            // Standard style lets the user type into the box as well as pick from the list.
            combo.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.Standard;
            return combo;
        }

        private void Confirm()
        {
            // The name is checked first, so an empty name is reported even when combos are also
            // missing. Each failure shows a warning and returns without setting DialogResult.
            if (string.IsNullOrWhiteSpace(EnteredProductName))
            {
                System.Windows.Forms.MessageBox.Show(this, Strings.Get("ProductCreate_NameRequired"), "Invoice AI",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }
            if (Group == null || Unit == null || Type == null)
            {
                System.Windows.Forms.MessageBox.Show(this, Strings.Get("ProductCreate_FieldsRequired"), "Invoice AI",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }
            // Setting DialogResult to OK closes the modal form and tells the caller that all four
            // values are present.
            DialogResult = System.Windows.Forms.DialogResult.OK;
        }
    }
}
