/*
 * Drives the invoice import control the way an operator would, through its buttons, grid cells,
 * combo boxes and private handlers, and checks both the bound ParsedLine data and the status,
 * warning and summary text on screen. Each test opens a sandbox, binds an invoice built by
 * ImportSaveTests.Invoice through ImportSaveTests.OpenInvoice, and disposes the host form inside
 * the sandbox block. Any dialog a step raises is answered by a callback passed with that step; the
 * callback fills fields and presses buttons by their captions. The VAT test first maps raw
 * recognition JSON through InvoiceResultMapper and only then binds the result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using InvoiceAI.Application.Importing;
using InvoiceAI.Application.Matching;
using InvoiceAI.Application.Recognition;
using InvoiceAI.Domain;
using InvoiceAI.Localization;
using InvoiceAI.Presentation.Import;
using Newtonsoft.Json.Linq;
using Resto.Data;
using Xunit;
using static InvoiceAI.Tests.ImportJobsTests;

namespace InvoiceAI.Tests
{
    /// <summary>
    /// The import tab's line jobs: matching, suppliers, learned defaults, product creation,
    /// packages, stores, edits, VAT, totals, discount and excise, through the control's handlers.
    /// </summary>
    public class ImportMatchingTests
    {
        /// <summary>
        /// Every cell helper goes through this grid, so column lookups use the names the grid's
        /// columns carry.
        /// </summary>
        private static DataGridView Grid(InvoiceImportControl control) => Ui.Field<DataGridView>(control, "_itemsGrid");

        /// <summary>
        /// This is the live list bound to the grid, so assertions see the values the handlers wrote
        /// into the lines.
        /// </summary>
        private static BindingList<ParsedLine> Lines(InvoiceImportControl control) => Ui.Field<BindingList<ParsedLine>>(control, "_lines");

        /// <summary>
        /// The column is looked up by name, and these names match ParsedLine properties. An unknown
        /// name gives a null column, and reading Index on it throws.
        /// </summary>
        private static DataGridViewCell Cell(InvoiceImportControl control, int row, string field) =>
            Grid(control)[Grid(control).Columns[field].Index, row];

        /// <summary>Edits a cell as the operator does: its editor opens, takes the text and closes.</summary>
        private static void Edit(InvoiceImportControl control, int row, string field, string text)
        {
            var grid = Grid(control);
            grid.CurrentCell = Cell(control, row, field);
            // BeginEdit(true) returns false when the cell cannot be edited. Without the assertion,
            // the next line would write into an editing control that does not exist.
            Assert.True(grid.BeginEdit(true));
            grid.EditingControl.Text = text;
            // EndEdit commits the typed text through the grid's parsing, which is where the
            // control's value-changed handling runs.
            grid.EndEdit();
        }

        [Fact]
        public void LinesMatchAndTheOperatorChoosesFromTheListThePickerOrConfirms()
        {
            using (new PluginSandbox())
            {
                // Potatoes and Onions resolve to catalogue products of the same name. The two
                // middle lines only get a leader below the threshold.
                var control = ImportSaveTests.OpenInvoice(ImportSaveTests.Invoice(("Potatoes", 50m, 0.6m), ("Tomato round loose", 12m, 2.5m),
                    ("Dragon fruit", 2m, 9m), ("Onions", 10m, 0.7m)), out var host);
                using (host)
                {
                    var lines = Lines(control);
                    // An Auto match is ready at once, so this line needs no operator step.
                    Assert.Equal((MatchKind.Auto, "Potatoes", true), (lines[0].Kind, lines[0].MatchedProductName, lines[0].IsReady));
                    // A leader below the threshold is only offered: it waits for the operator.
                    Assert.All(lines.Skip(1).Take(2), line => Assert.Equal((MatchKind.Suspicious, false), (line.Kind, line.IsReady)));

                    // The product cell's list: the search entry first, then the ranked catalogue.
                    var grid = Grid(control);
                    // The product list is filled for the current row when its editor opens, so the
                    // cell is made current before BeginEdit.
                    grid.CurrentCell = Cell(control, 2, "MatchedProductName");
                    grid.BeginEdit(true);
                    var items = Ui.Field<DevExpress.XtraEditors.Repository.RepositoryItemComboBox>(control, "_productEditor").Items;
                    Assert.Equal(Strings.Get("Sentinel_OtherProduct"), items[0]);
                    // Entry 0 is the search sentinel, so the scan starts at index 1 and expects
                    // exactly one ranked label that contains "Salt".
                    var salt = Enumerable.Range(1, items.Count - 1).Select(i => (string)items[i]).Single(label => label.Contains("Salt"));
                    grid.EditingControl.Text = salt;
                    grid.EndEdit();
                    // A product chosen from the list counts as Exact and ready, and the List
                    // channel records how the operator chose it.
                    Assert.Equal(("Salt", MatchKind.Exact, true, ChoiceChannel.List), (lines[2].MatchedProductName, lines[2].Kind, lines[2].IsReady, lines[2].OperatorChoice.Channel));

                    // The search entry opens the picker; closing it leaves the line as it was.
                    Ui.AnswerDialogs(() =>
                    {
                        // Committing the sentinel text opens the picker instead of setting a
                        // product. The dialog callback closes the picker without a choice.
                        Edit(control, 3, "MatchedProductName", Strings.Get("Sentinel_OtherProduct"));
                        // The handler finishes after the dialog closes, so the loop waits until
                        // the line shows its previous product again.
                        Ui.PumpUntil(() => lines[3].MatchedProductName == "Onions");
                    }, form => form.Close());
                    // Closing the picker did not pick anything, so the line is not marked as
                    // manually selected.
                    Assert.False(lines[3].ManuallySelected);

                    // The search button: the picker filters by what is typed.
                    grid.CurrentCell = Cell(control, 1, "Name");
                    // SearchProductForFocusedLine acts on the current cell's row, which is row 1
                    // here. Typing "cucu" filters the picker, and Choose takes the single hit.
                    Ui.AnswerDialogs(() => Ui.Call(control, "SearchProductForFocusedLine"), form =>
                    {
                        form.Controls.OfType<TextBox>().Single().Text = "cucu";
                        Press(form, Strings.Get("Common_Choose"));
                    });
                    // The Search channel keeps this choice apart from a choice made in the cell's
                    // list.
                    Assert.Equal(("Cucumbers", ChoiceChannel.Search), (lines[1].MatchedProductName, lines[1].OperatorChoice.Channel));

                    // With nothing selected, every line not yet confirmed is confirmed.
                    Ui.Call(control, "BindInvoice", ImportSaveTests.Invoice(("Tomato round loose", 12m, 2.5m), ("Potatoes", 1m, 1m)));
                    // Clearing the selection makes the confirm button act on every line of the new
                    // two-line invoice, not on selected rows.
                    Ui.Field<DevExpress.XtraGrid.Views.Grid.GridView>(control, "_itemsView").ClearSelection();
                    Ui.Field<SimpleButton>(control, "_confirmMatchesButton").PerformClick();
                    // The status counts both lines of the rebound invoice as confirmed.
                    Assert.Equal(Strings.Format("Match_ConfirmedCount", 2), Status(control));
                    Assert.All(Lines(control), line => Assert.True(line.IsReady));
                }
            }
        }

        [Fact]
        public void PickedSupplierIsRememberedWithItsStoreAndPricesForTheNextInvoice()
        {
            using (new PluginSandbox())
            {
                // The printed supplier name is not in the catalogue, so the control starts with no
                // supplier match.
                var first = ImportSaveTests.Invoice(("Tomatoes", 10m, 2m), ("Potatoes", 25m, 0.6m));
                first.Supplier = "FF Produce";
                var control = ImportSaveTests.OpenInvoice(first, out var host);
                using (host)
                {
                    Assert.Equal(Strings.Get("Supplier_NotFoundIndicator"), Ui.Field<LabelControl>(control, "_supplierMatchCaption").Text);
                    Assert.True(Ui.Field<SimpleButton>(control, "_createSupplierButton").Visible);
                    // The combo's first entry opens the supplier picker.
                    var supplier = Ui.Field<ComboBoxEdit>(control, "_syrveSupplier");
                    // Setting index 0 opens the supplier picker rather than selecting an entry.
                    // Typing "fresh" filters the list, and Choose takes the match.
                    Ui.AnswerDialogs(() => supplier.SelectedIndex = 0, form =>
                    {
                        form.Controls.OfType<TextBox>().Single().Text = "fresh";
                        Press(form, Strings.Get("Common_Choose"));
                    });
                    Assert.Equal("Fresh Farm Produce", supplier.Text);
                    // Header store index 1 is the one later asserted as "Main store".
                    Ui.Field<ComboBoxEdit>(control, "_headerStore").SelectedIndex = 1;
                    // The save runs with any dialog it raises closed unanswered.
                    Run(control, "SaveIncomingInvoiceAsync", form => form.Close());
                    // The supplier, store and prices recalled for the next invoice below all come
                    // from this completed save.
                    Assert.True(Ui.Field<bool>(control, "_invoiceSaved"));

                    // The next invoice of that supplier: found from memory, its store filled in, a price rise flagged.
                    var next = ImportSaveTests.Invoice(("Tomatoes", 10m, 3m), ("Potatoes", 25m, 0.62m));
                    next.Supplier = "FF Produce";
                    Ui.Call(control, "BindInvoice", next);
                    Assert.Equal("Fresh Farm Produce", supplier.Text);
                    Assert.Equal(Strings.Get("Common_FromMemory"), Ui.Field<LabelControl>(control, "_supplierMatchCaption").Text);
                    Assert.All(next.Items, line => Assert.Equal("Main store", line.StoreName));
                    Assert.Equal("Main store", Ui.Field<ComboBoxEdit>(control, "_headerStore").Text);
                    Assert.NotNull(next.Items[0].PriceChangeWarning);
                    Assert.Null(next.Items[1].PriceChangeWarning);
                    // The message carries the direction text, the percentage "50", the old price
                    // "2" and the new price "3".
                    Assert.Contains(Strings.Format("Price_ChangeMessage", Strings.Get("Price_Increased"), "50", "2", "3"), Ui.Field<MemoEdit>(control, "_warnings").Text);

                    // A supplier chosen by hand over the recognised one survives a reload of the references.
                    supplier.SelectedIndex = Enumerable.Range(0, supplier.Properties.Items.Count).Single(index => supplier.Properties.Items[index].ToString() == "City Wholesale Foods");
                    // RefreshForTabSelected reloads the reference lists and returns true. The
                    // supplier set by hand stays selected across that reload.
                    Assert.True(control.RefreshForTabSelected());
                    Assert.Equal("City Wholesale Foods", supplier.Text);
                }
            }
        }

        [Fact]
        public void SelectedLinesBecomeNewProductsAndARefusedOneIsReported()
        {
            using (new PluginSandbox())
            {
                // The two "Rye bread" lines carry the same name, so only one of them can become a
                // new product.
                var control = ImportSaveTests.OpenInvoice(ImportSaveTests.Invoice(("Sourdough loaf", 10m, 3.2m), ("Rye bread", 6m, 2.8m),
                    ("Rye bread", 2m, 2.8m), ("Potatoes", 5m, 0.6m)), out var host);
                using (host)
                {
                    var create = Ui.Field<SimpleButton>(control, "_createSelectedProductsButton");
                    // Ticking the batch check cells is what enables the create button.
                    for (var row = 0; row < 4; row++) Cell(control, row, "SelectedForBatch").Value = true;
                    Assert.True(create.Enabled);

                    // The callback closes every window except the batch dialog. The returned list
                    // holds the titles of the windows that were shown.
                    var shown = Ui.AnswerDialogs(() => create.PerformClick(), form =>
                    {
                        if (!(form is BatchProductCreationDialog)) { form.Close(); return; }
                        // Only three of the four ticked rows reach the dialog.
                        Assert.Equal(3, ((BatchProductCreationDialog)form).SelectedRows.Count);
                        var group = Ui.Field<ComboBoxEdit>(form, "_defaultGroup");
                        group.SelectedIndex = Enumerable.Range(0, group.Properties.Items.Count).Single(i => group.Properties.Items[i].ToString() == "Dry goods");
                        // The group is first applied to the selected dialog rows, and only then
                        // are the products created.
                        Press(form, Strings.Get("BatchCreate_ApplyToSelected"));
                        Press(form, Strings.Get("BatchCreate_CreateSelected"));
                    });
                    Assert.Equal(Strings.Get("BatchCreate_Title"), shown.Last());
                    // The status reports 2 products created out of the 3 offered.
                    Assert.Equal(Strings.Format("BatchCreate_Done", 2, 3), Status(control));
                    // All products are read back from the entities service and kept only if their
                    // parent group is the one chosen.
                    var products = ServiceClientFactory.EntitiesService.GetEntitiesUpdate(0, new List<string> { "Product" }).CallSync()
                        .Items.Select(item => (Product)item.Entity).Where(item => item.Parent?.NameLocal == "Dry goods").ToList();
                    var lines = Lines(control);
                    // Each of the first two lines now points at the product created under its own
                    // name.
                    foreach (var line in lines.Take(2))
                        Assert.Equal(products.Single(product => product.NameLocal == line.Name).Id, line.MatchedProductId);
                    // The second "Rye bread" line is the refused one and stays not ready.
                    Assert.False(lines[2].IsReady);
                    // The matcher's product list already holds the new product, so later matching
                    // can find it.
                    Assert.Contains(Ui.Field<NomenclatureMatcher>(control, "_matcher").Products, product => product.Name == "Sourdough loaf");
                }
            }
        }

        [Fact]
        public void PackagesUnitsAndStoresFollowTheCatalogueAndTheOperator()
        {
            using (new PluginSandbox())
            {
                // Potatoes arrive as 2 at 15 and milk as 24 at 0.99, both in kg.
                var invoice = ImportSaveTests.Invoice(("Potatoes", 2m, 15m), ("Milk 3.2%", 24m, 0.99m));
                // As recognition leaves them: the printed quantity, unit and price kept aside.
                foreach (var line in invoice.Items)
                    (line.SourceQuantity, line.SourceUnit, line.SourceUnitPriceWithoutVat) = (line.Quantity, line.Unit, line.UnitPriceWithoutVat);
                // The first line is printed in sacks, both as its current unit and as its source
                // unit.
                invoice.Items[0].Unit = invoice.Items[0].SourceUnit = "sack";
                var control = ImportSaveTests.OpenInvoice(invoice, out var host);
                using (host)
                {
                    var potatoes = Lines(control)[0];
                    // The catalogue gives Potatoes a 25 kg sack, so 2 sacks become 50 kg, and
                    // PackageSource records that a catalogue container was used.
                    Assert.Equal((50m, "kg", PackageSource.SyrveContainer), (potatoes.Quantity, potatoes.Unit, potatoes.PackageSource));

                    // The package cell offers the base unit and the product's containers.
                    var grid = Grid(control);
                    grid.CurrentCell = Cell(control, 0, "PackageContainerLabel");
                    grid.BeginEdit(true);
                    var packages = Ui.Field<DevExpress.XtraEditors.Repository.RepositoryItemComboBox>(control, "_packageEditor").Items;
                    // The list offers the base unit first, then each container with its label and
                    // factor in parentheses.
                    Assert.Equal(new object[] { "kg (base unit)", "sack 25 kg (25)" }, Enumerable.Range(0, packages.Count).Select(i => packages[i]));
                    grid.EditingControl.Text = "kg (base unit)";
                    grid.EndEdit();
                    // The operator's choice: the printed 2 are kilograms after all.
                    Assert.Equal((2m, 15m, true), (potatoes.Quantity, potatoes.UnitPriceWithoutVat, potatoes.PackageManuallyEdited));

                    // This loads the goods unit options and takes the single unit named "l".
                    var unit = new Infrastructure.Syrve.SyrveProductCreator().LoadOptions(CatalogProductTypes.Goods).Units.Single(item => item.NameLocal == "l");
                    // The unit goes to the milk line only, so the status counts 1 line.
                    Ui.Call(control, "ApplyUnitToLines", (IReadOnlyList<ParsedLine>)new[] { Lines(control)[1] }, unit);
                    Assert.Equal(Strings.Format("Unit_AppliedToLines", "l", 1), Status(control));

                    // One store per line: the header store goes to every line, then one line is changed.
                    Ui.Field<CheckEdit>(control, "_singleStore").Checked = false;
                    Assert.True(Ui.Field<SimpleButton>(control, "_applyStoreButton").Visible);
                    // Index 0 is the store later asserted as "Bar".
                    Ui.Field<ComboBoxEdit>(control, "_headerStore").SelectedIndex = 0;
                    Ui.Field<DevExpress.XtraGrid.Views.Grid.GridView>(control, "_itemsView").ClearSelection();
                    // With no rows selected, the header store goes to all lines.
                    Ui.Field<SimpleButton>(control, "_applyStoreButton").PerformClick();
                    Assert.Equal(Strings.Get("Store_AppliedToAll"), Status(control));
                    // A cell edit changes only its own line, and the store name is resolved to a
                    // StoreId.
                    Edit(control, 1, "StoreName", "Main store");
                    Assert.Equal(new[] { "Bar", "Main store" }, Lines(control).Select(line => line.StoreName));
                    Assert.NotNull(Lines(control)[1].StoreId);
                }
            }
        }

        [Fact]
        public void LinesAreAddedDeletedFilledDownCrossedOutAndUndone()
        {
            using (new PluginSandbox())
            {
                var control = ImportSaveTests.OpenInvoice(ImportSaveTests.Invoice(("Tomatoes", 10m, 2m), ("Potatoes", 20m, 0.5m), ("Onions", 5m, 1m)), out var host);
                using (host)
                {
                    var lines = Lines(control);
                    // A new line is appended as the fourth, and the current cell moves to it at
                    // row 3.
                    Ui.Field<SimpleButton>(control, "_addLineButton").PerformClick();
                    Assert.Equal((4, 3), (lines.Count, Grid(control).CurrentCell.RowIndex));
                    // Deletion covers both the current row 3 and the selected cell's row 2, so two
                    // lines go.
                    Cell(control, 2, "Name").Selected = true;
                    Ui.Field<SimpleButton>(control, "_deleteLinesButton").PerformClick();
                    Assert.Equal(Strings.Format("Import_LinesDeleted", 2), Status(control));
                    Assert.Equal(2, lines.Count);
                    // What remains is Tomatoes 10×2 = 20 and Potatoes 20×0.5 = 10: net 30, VAT 6
                    // at 20%, gross 36.
                    Assert.StartsWith(Strings.Format("Summary_Line", 2, 30m.ToString("N2"), 6m.ToString("N2"), 36m.ToString("N2")), Ui.Field<LabelControl>(control, "_summary").Text);

                    // An edit of one selected quantity fills the other selected row too.
                    var grid = Grid(control);
                    // Row 0 is current and a cell in row 1 is selected, so the committed value
                    // fills both rows.
                    grid.CurrentCell = Cell(control, 0, "Quantity");
                    Cell(control, 1, "Quantity").Selected = true;
                    grid.BeginEdit(true);
                    grid.EditingControl.Text = 7m.ToString();
                    grid.EndEdit();
                    Assert.Equal(new decimal?[] { 7m, 7m }, lines.Select(line => line.Quantity));
                    // The totals follow from quantity × price × 1.2: 7×2×1.2 = 16.8 and 7×0.5×1.2
                    // = 4.2.
                    Assert.Equal(new decimal?[] { 16.8m, 4.2m }, lines.Select(line => line.TotalWithVat));

                    // Crossing out a line adds a review notice to the warnings.
                    Cell(control, 1, "CrossedOut").Value = true;
                    Assert.Contains(Strings.Get("CrossedOut_ReviewNotice"), Ui.Field<MemoEdit>(control, "_warnings").Text);

                    // Ctrl+Z undoes the last edits one by one.
                    var undo = typeof(Control).GetMethod("ProcessCmdKey", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                    var message = new Message();
                    undo.Invoke(control, new object[] { message, Keys.Control | Keys.Z });
                    // The first undo reverses only the last change, the cross-out, and its notice
                    // goes with it.
                    Assert.False(Lines(control)[1].CrossedOut);
                    Assert.DoesNotContain(Strings.Get("CrossedOut_ReviewNotice"), Ui.Field<MemoEdit>(control, "_warnings").Text);
                    // The next two undos reverse the quantity fill and then the deletion.
                    Ui.Field<SimpleButton>(control, "_undoButton").PerformClick();
                    Ui.Field<SimpleButton>(control, "_undoButton").PerformClick();
                    // All four lines are back. The added line shows quantity 1, the value it had
                    // when it was added.
                    Assert.Equal(new decimal?[] { 10m, 20m, 5m, 1m }, Lines(control).Select(line => line.Quantity));
                    Assert.Equal(Strings.Get("Undo_Done"), Status(control));
                }
            }
        }

        [Fact]
        public void VatRatesAreResolvedFromTheFiguresAndTheTotalsComparedWithTheDocument()
        {
            // The gross unit price is given only when the net total is missing, so a line with no
            // net figure carries only gross amounts.
            JObject Line(int number, string name, decimal? rate, decimal? net, decimal? vat, decimal gross) => new JObject
            {
                ["sourceLineNumber"] = number, ["name"] = name, ["quantity"] = 1, ["unit"] = "pcs",
                ["vatRate"] = rate, ["totalWithoutVat"] = net, ["vatAmount"] = vat, ["totalWithVat"] = gross,
                ["unitPriceWithVat"] = net == null ? gross : (decimal?)null,
            };
            var invoice = new InvoiceResultMapper().Map(new JObject
            {
                ["supplier"] = "Fresh Farm Produce", ["invoiceNumber"] = "V-1", ["totalWithVat"] = 250m, ["vatAmount"] = 40m,
                ["items"] = new JArray(Line(1, "Tomatoes", 20m, 100m, 20m, 120m), Line(2, "Potatoes", null, 50m, 10m, 60m), Line(3, "Onions", null, null, null, 60m)),
            });
            // Every line ends up at 20%, the only rate the invoice shows.
            Assert.Equal(new decimal?[] { 20m, 20m, 20m }, invoice.Items.Select(line => line.VatRate));
            Assert.Equal((50m, 10m, true), (invoice.Items[2].TotalWithoutVat, invoice.Items[2].VatAmount, invoice.Items[2].VatBreakdownDerived));
            // The document net is 250 − 40 = 210, taken from the document figures, not from the
            // line nets, which sum to 200.
            Assert.Equal(210m, invoice.TotalWithoutVat);

            // Two rates on the invoice and no figure to tell them apart: the line is named for the clerk.
            var open = new InvoiceResultMapper().Map(new JObject
            {
                ["items"] = new JArray(Line(1, "Tomatoes", 10m, 10m, 1m, 11m), Line(2, "Cola", 20m, 10m, 2m, 12m), Line(3, "Mystery", null, null, null, 5m)),
            });
            Assert.Null(open.Items[2].VatRate);
            // The correction names the line by its number and its name.
            Assert.Contains(Strings.Format("Recognition_VatRateUnknown", "3", "Mystery"), open.Corrections);

            using (new PluginSandbox())
            {
                var control = ImportSaveTests.OpenInvoice(invoice, out var host);
                using (host)
                {
                    var summary = Ui.Field<LabelControl>(control, "_summary").Text;
                    // The lines sum to net 200, VAT 40 and gross 240.
                    Assert.StartsWith(Strings.Format("Summary_Line", 3, 200m.ToString("N2"), 40m.ToString("N2"), 240m.ToString("N2")), summary);
                    // The document total of 250 is 10 more than the lines' gross of 240.
                    Assert.Contains(Strings.Format("Summary_UnderDocument", 10m.ToString("N2")), summary);
                    // The summary ends with a hint because some VAT figures were derived.
                    Assert.EndsWith(Strings.Get("Summary_VatDerivedHint"), summary);
                }
            }
        }

        [Fact]
        public void ExciseAndThenTheDocumentDiscountAreSpreadOverTheLines()
        {
            using (new PluginSandbox())
            {
                // The wine line is 5×20 = 100 net and 120 gross, Tomatoes are 36 gross, and the
                // document total is set to 150.
                var invoice = ImportSaveTests.Invoice(("Red wine 13% vol", 5m, 20m), ("Tomatoes", 10m, 3m));
                invoice.TotalWithVat = 150m;
                var control = ImportSaveTests.OpenInvoice(invoice, out var host);
                using (host)
                {
                    // An excise matching no set of lines is left for the operator.
                    var excise = Ui.Field<TextEdit>(control, "_exciseAmount");
                    // 1.23 is not 5% of any combination of lines, so nothing is applied.
                    excise.Text = 1.23m.ToString();
                    Assert.Equal(Strings.Get("Excise_NotFound"), Status(control));
                    // 5 % of the wine line: the wine carries it, and the field locks.
                    excise.Text = 6m.ToString("0.00");
                    var wine = Lines(control)[0];
                    Assert.Equal(Strings.Format("Excise_Applied", wine.Name), Status(control));
                    // The wine becomes 120 + 6 = 126, and the excise field becomes read-only.
                    Assert.Equal((126m, true), (wine.TotalWithVat, excise.Properties.ReadOnly));

                    // The lines, excise included, exceed the document: the difference is spread as a discount.
                    var distribute = Ui.Field<SimpleButton>(control, "_applyDocumentDiscountButton");
                    // The lines now total 126 + 36 = 162, above the document's 150, so the
                    // discount button is shown.
                    Assert.True(distribute.Visible);
                    // Only the discount confirmation appears, and it is answered Yes.
                    var asked = Ui.AnswerDialogs(() => distribute.PerformClick(), form => Press(form, "Yes"));
                    Assert.Equal(new[] { Strings.Get("Discount_Title") }, asked);
                    Assert.Equal(150m, Lines(control).Sum(line => line.TotalWithVat));
                    // The 12 difference is spread over both lines, after which the lines match the
                    // document and the button hides.
                    Assert.Equal(Strings.Format("Discount_AppliedSummary", 12m.ToString("N2"), 2), Status(control));
                    Assert.False(distribute.Visible);

                    // A printed excise is rounded to the cent: 6.01 is 5 % of 120.13, and the wine still carries it.
                    var rounded = ImportSaveTests.Invoice(("Red wine 13% vol", 1m, 100m));
                    // A single wine line of 120.13 gross: 5% of it is 6.0065, which rounds to
                    // 6.01.
                    rounded.Items[0].TotalWithVat = 120.13m;
                    Ui.Call(control, "BindInvoice", rounded);
                    excise.Text = 6.01m.ToString("0.00");
                    // The rounded 6.01 still matches, so the wine becomes 120.13 + 6.01 = 126.14.
                    Assert.Equal(126.14m, Lines(control)[0].TotalWithVat);
                }
            }
        }
    }
}
