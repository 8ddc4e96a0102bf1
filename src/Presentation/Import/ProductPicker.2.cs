/*
 * Shows a modal list from which the user picks one catalog product for an invoice line. With an
 * empty filter, the list holds up to 25 candidates ranked by the matcher against the invoice name,
 * each shown with its score. Once text is typed, it lists products whose name contains that text.
 * The same refresh routine runs at startup and on every change to the filter. The chosen product
 * is returned, or null when the dialog is cancelled.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using InvoiceAI.Application.Matching;
using InvoiceAI.Domain;
using InvoiceAI.Localization;

namespace InvoiceAI.Presentation.Import
{
    /// <summary>
    /// Urun secicisi. Filtre bosken fatura adina gore <see cref="NomenclatureMatcher.RankCandidates"/>
    /// ile en iyi adaylar listelenir; filtre yazilinca urun adinda gecen metne gore aranir.
    /// </summary>
    internal static class ProductPicker
    {
        /// <summary>
        /// Wraps a product for the list box, which displays each row through ToString.
        /// </summary>
        private sealed class ProductPickerRow
        {
            public ProductPickerRow(CatalogProduct product, int score)
            {
                Product = product;
                _score = score;
            }

            private readonly int _score;
            public CatalogProduct Product { get; }
            public override string ToString()
            {
                string group = string.IsNullOrWhiteSpace(Product.GroupName) ? "" : "  — " + Product.GroupName;
                // A positive score is right-aligned in three characters before the name, so score
                // 87 for "Milk" in group "Dairy" gives " 87%  Milk  — Dairy". Rows from the text
                // filter carry score 0 and show only the name and group.
                return (_score > 0 ? $"{_score,3}%  {Product.Name}" : Product.Name) + group;
            }
        }

        public static CatalogProduct Show(IWin32Window owner, NomenclatureMatcher matcher, string invoiceName)
        {
            using (var form = new Form { Text = Strings.Get("Picker_ChooseProductTitle"), Width = 680, Height = 500, MinimizeBox = false, MaximizeBox = false, StartPosition = FormStartPosition.CenterParent })
            using (var query = new TextBox { Dock = DockStyle.Top })
            using (var list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false })
            using (var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 42, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) })
            using (var cancel = new Button { Text = Strings.Get("Common_Cancel"), DialogResult = DialogResult.Cancel, Width = 100 })
            using (var ok = new Button { Text = Strings.Get("Common_Choose"), DialogResult = DialogResult.OK, Width = 100 })
            {
                Action refresh = () =>
                {
                    // BeginUpdate and EndUpdate suspend repainting while the list is rebuilt, and
                    // the finally block makes painting resume even if building the rows throws.
                    list.BeginUpdate();
                    try
                    {
                        list.Items.Clear();
                        string text = query.Text.Trim();
                        // Filter matching is a case-insensitive substring test on the product
                        // name, with results sorted by name and capped at 300 rows.
                        var rows = string.IsNullOrWhiteSpace(text)
                            ? matcher.RankCandidates(invoiceName, limit: 25).Select(item => new ProductPickerRow(item.Key, item.Value))
                            : matcher.Products.Where(item => item.Name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                                .OrderBy(item => item.Name).Take(300).Select(item => new ProductPickerRow(item, 0));
                        foreach (var row in rows)
                            list.Items.Add(row);
                        // Selecting the first row lets Enter or OK return the top candidate
                        // without touching the list.
                        if (list.Items.Count > 0)
                            list.SelectedIndex = 0;
                    }
                    finally
                    {
                        list.EndUpdate();
                    }
                };

                // The text box is created empty and this handler fires only on later edits, so the
                // explicit refresh before ShowDialog is what fills the list at first.
                query.TextChanged += (sender, args) => refresh();
                list.DoubleClick += (sender, args) => { if (list.SelectedItem != null) form.DialogResult = DialogResult.OK; };
                bottom.Controls.Add(cancel);
                bottom.Controls.Add(ok);
                // The fill-docked list is added before the top and bottom controls so that it
                // takes only the space they leave.
                form.Controls.Add(list);
                form.Controls.Add(query);
                form.Controls.Add(bottom);
                form.AcceptButton = ok;
                form.CancelButton = cancel;

                refresh();
                // An OK result with no selected row also yields null.
                return form.ShowDialog(owner) == DialogResult.OK ? (list.SelectedItem as ProductPickerRow)?.Product : null;
            }
        }
    }
}
