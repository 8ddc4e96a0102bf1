// Stands in for the plug-in maker's backend: its recognition, reading the text of an uploaded PDF in a plain layout.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace InvoiceAI.Stubs.Backend
{
    /// <summary>
    /// Reads an invoice from the text of a PDF. Layout (one statement per line):
    /// <c>Supplier: …</c>, <c>Invoice: …</c>, <c>Date: yyyy-MM-dd</c>, <c>Due: yyyy-MM-dd</c> (optional),
    /// <c>Currency: …</c>, <c>Total: …</c> and <c>VAT: …</c> (optional printed totals, with VAT), and one line
    /// per item: <c>name | quantity | unit | unit price without VAT | VAT rate % [| supplier code]</c>.
    /// Every figure is computed from quantity, net price and rate; a table line that does not read goes to
    /// skippedLines, a printed total that disagrees with the lines goes to corrections.
    /// </summary>
    internal static class InvoiceReader
    {
        public sealed class Outcome
        {
            public JObject Result;
            public int Pages;
            public string ErrorCode;
            public string ErrorMessage;
        }

        public static Outcome Read(byte[] file)
        {
            if (!LooksLikePdf(file))
                return IsImage(file)
                    ? Failed("unsupported_image", "Images are not recognised here: upload a PDF with a text layer")
                    : Failed("unreadable_file", "The file is not a PDF");

            List<string> lines;
            int pages;
            try
            {
                using var document = PdfDocument.Open(file);
                pages = document.NumberOfPages;
                lines = document.GetPages().SelectMany(TextLines).ToList();
            }
            catch (Exception ex)
            {
                return Failed("unreadable_pdf", "The PDF could not be read: " + ex.Message);
            }

            if (lines.All(string.IsNullOrWhiteSpace))
                return Failed("no_text", "The PDF has no text to read (a scan without a text layer)");
            var result = Parse(lines);
            return result == null
                ? Failed("no_invoice", "No supplier, invoice number or item line was found in the PDF's text")
                : new Outcome { Result = result, Pages = pages };
        }

        private static Outcome Failed(string code, string message) =>
            new Outcome { ErrorCode = code, ErrorMessage = message };

        private static bool LooksLikePdf(byte[] file) =>
            Encoding.ASCII.GetString(file, 0, Math.Min(file.Length, 1024)).Contains("%PDF-");

        private static bool IsImage(byte[] file) =>
            file.Length >= 12 && (file[0] == 0x89 && Ascii(file, 1, 3) == "PNG"
                                  || file[0] == 0xFF && file[1] == 0xD8 && file[2] == 0xFF
                                  || Ascii(file, 0, 4) == "RIFF" && Ascii(file, 8, 4) == "WEBP");

        private static string Ascii(byte[] bytes, int start, int count) => Encoding.ASCII.GetString(bytes, start, count);

        /// <summary>Words sharing a baseline make one line, top to bottom, left to right.</summary>
        private static IEnumerable<string> TextLines(Page page)
        {
            var rows = new List<List<Word>>();
            double? baseline = null;
            foreach (var word in page.GetWords().Where(w => w.Letters.Count > 0)
                         .OrderByDescending(w => w.Letters[0].StartBaseLine.Y).ThenBy(w => w.BoundingBox.Left))
            {
                var y = word.Letters[0].StartBaseLine.Y;
                if (baseline == null || Math.Abs(y - baseline.Value) > 2)
                {
                    rows.Add(new List<Word>());
                    baseline = y;
                }
                rows[rows.Count - 1].Add(word);
            }
            return rows.Select(row => string.Join(" ", row.OrderBy(w => w.BoundingBox.Left).Select(w => w.Text)));
        }

        internal static JObject Parse(IEnumerable<string> lines)
        {
            string supplier = null, number = null, currency = null, date = null, due = null;
            decimal? printedTotal = null, printedVat = null;
            var items = new JArray();
            var corrections = new List<string>();
            var skipped = new List<string>();
            var row = 0;

            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.Contains("|"))
                {
                    row++;
                    var item = ReadItem(line, row);
                    if (item == null) skipped.Add(line);
                    else items.Add(item);
                    continue;
                }
                var colon = line.IndexOf(':');
                if (colon <= 0) continue;
                var value = line.Substring(colon + 1).Trim();
                switch (line.Substring(0, colon).Trim().ToLowerInvariant())
                {
                    case "supplier": supplier = value; break;
                    case "invoice": number = value; break;
                    case "currency": currency = value; break;
                    case "date": date = ReadDate("Date", value, corrections); break;
                    case "due": due = ReadDate("Due", value, corrections); break;
                    case "total": printedTotal = ReadPrinted("Total", value, corrections); break;
                    case "vat": printedVat = ReadPrinted("VAT", value, corrections); break;
                }
            }
            if (supplier == null && number == null && items.Count == 0) return null;

            var net = items.Sum(item => (decimal)item["totalWithoutVat"]);
            var vat = items.Sum(item => (decimal)item["vatAmount"]);
            var gross = net + vat;
            if (printedTotal != null && printedTotal != gross)
                corrections.Add($"Total: printed {Money(printedTotal.Value)}, the lines add up to {Money(gross)}");
            if (printedVat != null && printedVat != vat)
                corrections.Add($"VAT: printed {Money(printedVat.Value)}, the lines add up to {Money(vat)}");

            return new JObject
            {
                ["supplier"] = supplier,
                ["invoiceNumber"] = number,
                ["invoiceDate"] = date,
                ["dueDate"] = due,
                ["currency"] = currency,
                ["totalWithoutVat"] = net,
                ["vatAmount"] = vat,
                ["totalWithVat"] = gross,
                ["totalAmount"] = gross,
                ["items"] = items,
                ["corrections"] = new JArray(corrections),
                ["skippedLines"] = new JArray(skipped),
            };
        }

        /// <summary>Null when the line is not name | quantity | unit | net price | rate [| code].</summary>
        private static JObject ReadItem(string line, int row)
        {
            var cells = line.Split('|').Select(cell => cell.Trim()).ToArray();
            if (cells.Length < 5 || cells.Length > 6 || cells[0].Length == 0 || cells[2].Length == 0) return null;
            if (!TryNumber(cells[1], out var quantity) || quantity <= 0
                || !TryNumber(cells[3], out var price) || price < 0
                || !TryNumber(cells[4].TrimEnd('%'), out var rate) || rate < 0 || rate >= 100)
                return null;

            var net = Round(quantity * price);
            var vat = Round(net * rate / 100m);
            var unitGross = Round(price * (1 + rate / 100m));
            return new JObject
            {
                ["sourceLineNumber"] = row,
                ["name"] = cells[0],
                ["supplierCode"] = cells.Length == 6 && cells[5].Length > 0 ? cells[5] : null,
                ["quantity"] = quantity,
                ["unit"] = cells[2],
                ["vatRate"] = rate,
                ["unitPriceWithoutVat"] = price,
                ["unitPriceWithVat"] = unitGross,
                ["unitPrice"] = unitGross,
                ["totalWithoutVat"] = net,
                ["vatAmount"] = vat,
                ["totalWithVat"] = net + vat,
                ["total"] = net + vat,
            };
        }

        private static string ReadDate(string label, string value, List<string> corrections)
        {
            if (DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            corrections.Add($"{label}: '{value}' is not a yyyy-MM-dd date");
            return null;
        }

        private static decimal? ReadPrinted(string label, string value, List<string> corrections)
        {
            if (TryNumber(value, out var amount)) return amount;
            corrections.Add($"{label}: '{value}' is not an amount");
            return null;
        }

        /// <summary>Accepts 1234.5, 1 234,50 and -3.</summary>
        private static bool TryNumber(string text, out decimal value) =>
            decimal.TryParse(text.Replace(" ", "").Replace("\u00A0", "").Replace(',', '.'),
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value);

        private static decimal Round(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);

        private static string Money(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);
    }
}
