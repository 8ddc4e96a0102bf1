/*
 * Shows a modal list of suppliers that narrows as the operator types, and returns the chosen
 * supplier, or null when cancelled or nothing is selected. An empty query lists every supplier by
 * name; otherwise only names containing the text, ignoring case, remain, still in name order. The
 * query starts with the given text, and the first row is preselected after each refresh so that
 * Enter or the Choose button takes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using InvoiceAI.Application.Importing;

namespace InvoiceAI.Presentation.Import
{
    internal static class SupplierPicker
    {
        public static SyrveSupplier Show(IWin32Window owner, IReadOnlyList<SyrveSupplier> suppliers, string initialQuery)
        {
            using var form = new Form
            {
                Text = Localization.Strings.Get("Picker_ChooseSupplierTitle"),
                Width = 560,
                Height = 460,
                MinimizeBox = false,
                MaximizeBox = false,
                StartPosition = FormStartPosition.CenterParent
            };
            // Setting the initial text here raises no refresh because the handler is attached
            // later; the explicit call before showing applies it.
            using var query = new TextBox { Dock = DockStyle.Top, Text = initialQuery ?? "" };
            using var list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };

            void Refresh()
            {
                list.BeginUpdate();
                try
                {
                    list.Items.Clear();
                    var text = query.Text.Trim();
                    var rows = string.IsNullOrWhiteSpace(text)
                        ? suppliers.OrderBy(item => item.Name)
                        : suppliers
                            .Where(item => item.Name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                            .OrderBy(item => item.Name);
                    foreach (var row in rows)
                        list.Items.Add(row);

                    if (list.Items.Count > 0)
                        list.SelectedIndex = 0;
                }
                finally
                {
                    list.EndUpdate();
                }
            }

            query.TextChanged += (_, _) => Refresh();
            list.DoubleClick += (_, _) =>
            {
                if (list.SelectedItem != null)
                    form.DialogResult = DialogResult.OK;
            };
            form.Shown += (_, _) =>
            {
                // Focusing the query and selecting the prefilled text on show lets the first
                // keystroke replace it.
                query.Focus();
                query.SelectAll();
            };

            using var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 42, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
            using var cancel = new Button { Text = Localization.Strings.Get("Common_Cancel"), DialogResult = DialogResult.Cancel, Width = 100 };
            using var choose = new Button { Text = Localization.Strings.Get("Common_Choose"), DialogResult = DialogResult.OK, Width = 100 };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(choose);
            // The fill list goes in first so the top and bottom docked bars are laid out before it
            // and it takes the rest of the space.
            form.Controls.Add(list);
            form.Controls.Add(query);
            form.Controls.Add(buttons);
            form.AcceptButton = choose;
            form.CancelButton = cancel;
            Refresh();

            // Example: cancel, or OK with a query that matches nothing, returns null.
            return form.ShowDialog(owner) == DialogResult.OK ? list.SelectedItem as SyrveSupplier : null;
        }
    }
}
