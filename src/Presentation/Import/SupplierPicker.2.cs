/*
 * Shows a modal, searchable list of Syrve suppliers so the user can choose one for an invoice
 * whose supplier was not matched. The filter box starts with the caller's query, and every change
 * to it rebuilds the list from the supplied collection. The selected supplier is returned, or null
 * when the dialog is cancelled or nothing is selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using InvoiceAI.Application.Importing;
using InvoiceAI.Localization;

namespace InvoiceAI.Presentation.Import
{
    /// <summary>Eslesmeyen faturada Syrve TedarikciKarti secimi; ad/VKN dogrulamasi kapsama degildir.</summary>
    internal static class SupplierPicker
    {
        public static SyrveSupplier Show(IWin32Window owner, IReadOnlyList<SyrveSupplier> suppliers, string initialQuery)
        {
            using (var form = new Form { Text = Strings.Get("Picker_ChooseSupplierTitle"), Width = 560, Height = 460, MinimizeBox = false, MaximizeBox = false, StartPosition = FormStartPosition.CenterParent })
            using (var query = new TextBox { Dock = DockStyle.Top, Text = initialQuery ?? string.Empty })
            using (var list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false })
            using (var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 42, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) })
            using (var cancel = new Button { Text = Strings.Get("Common_Cancel"), DialogResult = DialogResult.Cancel, Width = 100 })
            using (var ok = new Button { Text = Strings.Get("Common_Choose"), DialogResult = DialogResult.OK, Width = 100 })
            {
                Action refresh = () =>
                {
                    list.BeginUpdate();
                    try
                    {
                        list.Items.Clear();
                        string text = query.Text.Trim();
                        // An empty filter lists every supplier by name with no cap. Otherwise the
                        // list shows names that contain the text, compared case-insensitively, in
                        // name order.
                        var items = string.IsNullOrWhiteSpace(text)
                            ? suppliers.OrderBy(item => item.Name)
                            : suppliers.Where(item => item.Name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0).OrderBy(item => item.Name);
                        foreach (var item in items)
                            list.Items.Add(item);
                        // The first match is preselected so that Enter or OK picks it directly.
                        if (list.Items.Count > 0)
                            list.SelectedIndex = 0;
                    }
                    finally
                    {
                        list.EndUpdate();
                    }
                };

                query.TextChanged += (sender, args) => refresh();
                // A double-click closes the form with OK only when a row is selected.
                list.DoubleClick += (sender, args) => { if (list.SelectedItem != null) form.DialogResult = DialogResult.OK; };
                bottom.Controls.Add(cancel);
                bottom.Controls.Add(ok);
                form.Controls.Add(list);
                form.Controls.Add(query);
                form.Controls.Add(bottom);
                form.AcceptButton = ok;
                form.CancelButton = cancel;

                refresh();
                // Focusing and selecting the prefilled query once the form appears lets the user
                // type straight over it.
                form.Shown += (sender, args) => { query.Focus(); query.SelectAll(); };
                return form.ShowDialog(owner) == DialogResult.OK ? list.SelectedItem as SyrveSupplier : null;
            }
        }
    }
}
