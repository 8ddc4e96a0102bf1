/*
 * Shows a modal product search for one invoice line and reports what the operator chose and how.
 * With an empty query, the list holds the matcher's 25 best-ranked candidates for the invoice
 * name, shown with their scores. Typing switches it to a case-insensitive name search over the
 * whole catalog. The returned result records the product, whether a query was present at close,
 * whether anything was ever typed, and the 1-based place of the chosen row; it turns these into an
 * operator choice.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using InvoiceAI.Application.Matching;
using InvoiceAI.Domain;

namespace InvoiceAI.Presentation.Import
{
    internal static class ProductPicker
    {
        public static ProductPickerResult Show(IWin32Window owner, NomenclatureMatcher matcher, string invoiceName)
        {
            using var form = new Form
            {
                Text = Localization.Strings.Get("Picker_ChooseProductTitle"),
                Width = 680,
                Height = 500,
                MinimizeBox = false,
                MaximizeBox = false,
                StartPosition = FormStartPosition.CenterParent
            };
            using var query = new TextBox { Dock = DockStyle.Top };
            using var list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
            // Stays true once any non-blank text has been typed, even if the query is later
            // cleared.
            bool typedAnything = false;

            void Refresh()
            {
                list.BeginUpdate();
                try
                {
                    list.Items.Clear();
                    var text = query.Text.Trim();
                    // Search rows carry score 0, so no percentage is shown; the search is capped
                    // at 300 names in alphabetical order.
                    var rows = string.IsNullOrWhiteSpace(text)
                        ? matcher.RankCandidates(invoiceName, 25).Select(item => new ProductPickerRow(item.Key, item.Value))
                        : matcher.Products
                            .Where(item => item.Name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                            .OrderBy(item => item.Name)
                            .Take(300)
                            .Select(item => new ProductPickerRow(item, 0));
                    foreach (var row in rows)
                        list.Items.Add(row);

                    // The first row is preselected so that Enter picks it at once.
                    if (list.Items.Count > 0)
                        list.SelectedIndex = 0;
                }
                finally
                {
                    list.EndUpdate();
                }
            }

            query.TextChanged += (_, _) =>
            {
                typedAnything = typedAnything || !string.IsNullOrWhiteSpace(query.Text);
                Refresh();
            };
            list.DoubleClick += (_, _) =>
            {
                if (list.SelectedItem != null)
                    form.DialogResult = DialogResult.OK;
            };

            using var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 42, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
            using var cancel = new Button { Text = Localization.Strings.Get("Common_Cancel"), DialogResult = DialogResult.Cancel, Width = 100 };
            using var choose = new Button { Text = Localization.Strings.Get("Common_Choose"), DialogResult = DialogResult.OK, Width = 100 };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(choose);
            // The fill list is added before the top and bottom bars because docking lays out
            // later-added controls first, which leaves the list only the remaining space.
            form.Controls.Add(list);
            form.Controls.Add(query);
            form.Controls.Add(buttons);
            form.AcceptButton = choose;
            form.CancelButton = cancel;
            // Fills the list before showing, since no text change has happened yet.
            Refresh();

            if (form.ShowDialog(owner) != DialogResult.OK)
                return null;

            // OK with nothing selected, for example after an empty search, still returns null;
            // Place 1 means the top row.
            return list.SelectedItem is ProductPickerRow row
                ? new ProductPickerResult(row.Product, !string.IsNullOrWhiteSpace(query.Text), typedAnything, list.SelectedIndex + 1)
                : null;
        }

        internal sealed class ProductPickerResult
        {
            public ProductPickerResult(CatalogProduct product, bool queryEntered, bool everTyped, int place)
            {
                Product = product;
                QueryEntered = queryEntered;
                EverTyped = everTyped;
                Place = place;
            }

            public CatalogProduct Product { get; }
            public bool QueryEntered { get; }
            public bool EverTyped { get; }
            public int Place { get; }

            public OperatorChoice ToChoice()
                => OperatorChoice.FromPicker(QueryEntered, EverTyped, Place);
        }

        private sealed class ProductPickerRow
        {
            private readonly int _score;
            public CatalogProduct Product { get; }
            public ProductPickerRow(CatalogProduct product, int score) { Product = product; _score = score; }
            public override string ToString()
            {
                // Example: score 87 for product Milk in group Dairy shows " 87%  Milk  — Dairy",
                // with the score right-aligned in three characters.
                var group = string.IsNullOrWhiteSpace(Product.GroupName) ? "" : "  — " + Product.GroupName;
                return (_score > 0 ? $"{_score,3}%  {Product.Name}" : Product.Name) + group;
            }
        }
    }
}
