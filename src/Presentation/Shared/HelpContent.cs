using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace InvoiceAI.Presentation.Shared
{
    /// <summary>One block of a help body: a heading, a paragraph or an image.</summary>
    internal sealed class HelpBlock
    {
        public HelpBlock(string text, bool isHeading, string imageName = null)
        {
            Text = text;
            IsHeading = isHeading;
            ImageName = imageName;
        }

        public string Text { get; }

        public bool IsHeading { get; }

        /// <summary>The resource-base name when this block is an image; null otherwise.</summary>
        public string ImageName { get; }

        public bool IsImage { get { return ImageName != null; } }
    }

    /// <summary>
    /// Parses the body of a "Help_Body" string: one block per line, no markup inside it.
    /// A trimmed line starting with <c>"# "</c> is a heading; one of the form
    /// <c>![caption](name)</c> is an image, <c>name</c> matching <c>[A-Za-z0-9_-]+</c>
    /// and the caption free text; every other non-empty line is a paragraph.
    /// </summary>
    internal static class HelpDocument
    {
        /// <summary>
        /// The space is part of the prefix. A line like "#Title" is a paragraph, and a lone "#" is
        /// skipped.
        /// </summary>
        private const string HeadingPrefix = "# ";

        /// <summary>
        /// The pattern is anchored to the whole trimmed line. The caption cannot contain ']', and
        /// the name allows only characters that go straight into ResourceName.
        /// </summary>
        private static readonly Regex ImageLine =
            new Regex(@"^!\[(?<caption>[^\]]*)\]\((?<name>[A-Za-z0-9_\-]+)\)$",
                RegexOptions.CultureInvariant);

        public static IReadOnlyList<HelpBlock> Parse(string body)
        {
            var blocks = new List<HelpBlock>();
            // A null body gives no blocks. Only '\n' splits lines, and Trim removes a trailing
            // '\r' from CRLF text.
            foreach (string line in (body ?? "").Split('\n'))
            {
                string text = line.Trim();
                if (text.Length == 0 || text == "#") continue;

                if (text.StartsWith(HeadingPrefix, StringComparison.Ordinal))
                {
                    // Text after the prefix is trimmed again, so "#   Setup" gives "Setup".
                    blocks.Add(new HelpBlock(text.Substring(HeadingPrefix.Length).Trim(),
                        isHeading: true));
                    continue;
                }

                Match image = ImageLine.Match(text);
                if (image.Success)
                {
                    // The caption may be empty, and HelpPanel then adds no caption label.
                    blocks.Add(new HelpBlock(image.Groups["caption"].Value.Trim(), isHeading: false,
                        imageName: image.Groups["name"].Value));
                    continue;
                }

                blocks.Add(new HelpBlock(text, isHeading: false));
            }
            return blocks;
        }
    }

    /// <summary>
    /// The screenshots a "Help_Body" links, kept as embedded resources of this assembly
    /// under one prefix, <c>"InvoiceAI.help."</c>, one PNG per name and language.
    /// </summary>
    internal static class HelpImages
    {
        public const string DefaultLanguage = "uk";
        public const string ResourcePrefix = "InvoiceAI.help.";

        private const string Extension = ".png";

        /// <summary>The language a displayed UI language falls back to for pictures.</summary>
        public static string LanguageOf(CultureInfo culture)
        {
            // Any language other than Russian or English, the invariant culture included, falls
            // back to DefaultLanguage.
            switch (culture.TwoLetterISOLanguageName)
            {
                case "ru": return "ru";
                case "en": return "en";
                default: return DefaultLanguage;
            }
        }

        public static string ResourceName(string name, string language)
        {
            // For example, ("step1", "en") gives "InvoiceAI.help.step1-en.png".
            return ResourcePrefix + name + "-" + language + Extension;
        }

        /// <summary>
        /// Null when neither the displayed language's picture nor the default language's
        /// one exists; the caller then leaves the picture out.
        /// </summary>
        public static Bitmap Load(string name, CultureInfo culture)
        {
            string language = LanguageOf(culture);
            Bitmap picture = Read(ResourceName(name, language));
            // The default language is not read twice.
            if (picture == null && language != DefaultLanguage)
                picture = Read(ResourceName(name, DefaultLanguage));
            return picture;
        }

        private static Bitmap Read(string resource)
        {
            using (Stream stream = typeof(HelpImages).Assembly.GetManifestResourceStream(resource))
            {
                // A missing resource gives a null stream, which is reported as no picture.
                if (stream == null) return null;
                using (Image image = Image.FromStream(stream))
                {
                    // GDI+ needs the source stream for the whole life of an image from FromStream.
                    // Copying into a new Bitmap lets the stream close here.
                    return new Bitmap(image);
                }
            }
        }
    }

    /// <summary>
    /// Renders a "Help_Body" as a scrollable column: headings, paragraphs at the column
    /// width, and screenshots scaled down to the column with an optional caption below.
    /// </summary>
    internal sealed class HelpPanel : UserControl
    {
        private const int Inset = 16;
        private const int HeadingGapBefore = 16;
        private const int HeadingGapAfter = 6;
        private const int ParagraphGap = 8;
        private const int CaptionGap = 4;

        private static readonly Color HeadingColor = Color.FromArgb(46, 75, 120);
        private static readonly Color CaptionColor = Color.FromArgb(96, 104, 116);

        private readonly Font _bodyFont;
        private readonly Font _headingFont;
        private readonly Font _captionFont;
        private readonly List<Entry> _entries = new List<Entry>();

        public HelpPanel(string body)
        {
            // These fonts are shared by all labels and owned by the panel, which disposes them.
            _bodyFont = new Font(SystemFonts.MessageBoxFont.FontFamily, 10f);
            _headingFont = new Font(SystemFonts.MessageBoxFont.FontFamily, 12.5f, FontStyle.Bold);
            _captionFont = new Font(SystemFonts.MessageBoxFont.FontFamily, 9f, FontStyle.Italic);
            BackColor = SystemColors.Window;

            foreach (HelpBlock block in HelpDocument.Parse(body))
            {
                if (block.IsImage) { AddPicture(block); continue; }

                var label = new Label
                {
                    Text = block.Text,
                    Font = block.IsHeading ? _headingFont : _bodyFont,
                    ForeColor = block.IsHeading ? HeadingColor : SystemColors.WindowText,
                    AutoSize = false,
                    UseCompatibleTextRendering = false,
                    BackColor = Color.Transparent
                };
                _entries.Add(new Entry(block, label, null));
                Controls.Add(label);
            }

            // Every width depends on the client width, so the column is laid out again on each
            // resize.
            Resize += delegate { ArrangeContent(); };
            ArrangeContent();
        }

        private void AddPicture(HelpBlock block)
        {
            Bitmap picture = HelpImages.Load(block.ImageName, CultureInfo.CurrentUICulture);
            // A picture missing in both languages adds no entry, and its caption is dropped with
            // it.
            if (picture == null) return;

            // Stretched to the bounds it is given, with bicubic resampling so a scaled-down
            // screenshot stays legible.
            var box = new SmoothPictureBox
            {
                Image = picture,
                SizeMode = PictureBoxSizeMode.StretchImage,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White
            };

            Label label = null;
            if (block.Text.Length > 0)
            {
                label = new Label
                {
                    Text = block.Text,
                    Font = _captionFont,
                    ForeColor = CaptionColor,
                    AutoSize = false,
                    UseCompatibleTextRendering = false,
                    BackColor = Color.Transparent
                };
                Controls.Add(label);
            }
            Controls.Add(box);
            _entries.Add(new Entry(block, label, box));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _bodyFont.Dispose();
                _headingFont.Dispose();
                _captionFont.Dispose();
                foreach (Entry entry in _entries)
                {
                    // The loaded bitmaps belong to this panel and are released with it.
                    if (entry.Picture != null && entry.Picture.Image != null) entry.Picture.Image.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        private void ArrangeContent()
        {
            // Laid out in the panel's own width, leaving room for the vertical scroll bar.
            int width = Math.Max(120, ClientSize.Width - 2 * Inset - SystemInformation.VerticalScrollBarWidth);
            // Child bounds are in scrolled display coordinates, so the current offset is applied.
            int scrollY = AutoScrollPosition.Y;
            int top = Inset + scrollY;
            bool first = true;
            foreach (Entry entry in _entries)
            {
                if (entry.Picture != null)
                {
                    top = ArrangePicture(entry, width, top) + ParagraphGap;
                    first = false;
                    continue;
                }
                Label label = entry.Label;
                // The previous entry has already added its own trailing gap. This raises a
                // paragraph's 8 to 16 before a heading, except at the very top.
                if (entry.Block.IsHeading && !first) top += HeadingGapBefore - ParagraphGap;
                label.SetBounds(Inset, top, width, LabelMeasure.Height(label, width));
                top = label.Bottom + (entry.Block.IsHeading ? HeadingGapAfter : ParagraphGap);
                first = false;
            }
            // Only a minimum height is set, so the panel scrolls vertically and never
            // horizontally.
            AutoScrollMinSize = new Size(0, top - scrollY + Inset);
        }

        private static int ArrangePicture(Entry entry, int width, int top)
        {
            Image image = entry.Picture.Image;
            // Pictures are only scaled down, never up. A 1200×800 screenshot in a 600-wide column
            // becomes 600×400, and each side is at least 1 pixel.
            double scale = Math.Min(1.0, (double)width / image.Width);
            var drawn = new Size(Math.Max(1, (int)Math.Round(image.Width * scale)),
                Math.Max(1, (int)Math.Round(image.Height * scale)));
            entry.Picture.SetBounds(Inset, top, drawn.Width, drawn.Height);

            int bottom = entry.Picture.Bottom;
            if (entry.Label != null)
            {
                bottom += CaptionGap;
                // The caption spans the column width, not the picture's width.
                entry.Label.SetBounds(Inset, bottom, width, LabelMeasure.Height(entry.Label, width));
                bottom = entry.Label.Bottom;
            }
            return bottom;
        }

        private sealed class SmoothPictureBox : PictureBox
        {
            protected override void OnPaint(PaintEventArgs pe)
            {
                // Set before the base paint, so the stretched image is resampled with these modes.
                pe.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                pe.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                base.OnPaint(pe);
            }
        }

        private sealed class Entry
        {
            public Entry(HelpBlock block, Label label, PictureBox picture)
            {
                Block = block;
                Label = label;
                Picture = picture;
            }

            public HelpBlock Block { get; }

            public Label Label { get; }

            public PictureBox Picture { get; }
        }
    }

    internal static class LabelMeasure
    {
        /// <summary>
        /// The height a label needs for <paramref name="label"/>'s text at
        /// <paramref name="width"/> — never compatible-text measurement, which would disagree
        /// with what the label then draws.
        /// </summary>
        public static int Height(Label label, int width)
        {
            // A label without text takes no height.
            if (string.IsNullOrEmpty(label.Text)) return 0;
            const TextFormatFlags flags = TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
            Size measured = TextRenderer.MeasureText(label.Text, label.Font,
                new Size(Math.Max(20, width), 0), flags);
            return measured.Height + 2;
        }
    }
}
