using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace InvoiceAI.Presentation.Shared
{
    /// <summary>
    /// A panel drawn as a frame: a hairline rounded outline in which an optionally
    /// numbered (step) or bare (cluster) title can sit.
    ///
    /// A frame adds chrome only around its single content control; a
    /// <see cref="WrapPanel"/> or <see cref="StackPanel"/> content is measured against
    /// the frame's inner width, anything else free-form.
    /// </summary>
    internal sealed class FramePanel : Panel
    {
        private const int CornerRadius = 4;
        private const int CaptionInset = 10;
        private const int BadgeGap = 5;
        private const int CaptionGap = 4;
        /// <summary>
        /// A proposed width of zero or at least this large counts as no width limit, so containers
        /// are then measured with an inner width of 0.
        /// </summary>
        private const int UnconstrainedWidth = 30000;

        private static readonly string CheckMark = "\u2713";
        private static readonly Color StepInk = Color.FromArgb(46, 75, 120);
        private static readonly Color DoneInk = Color.FromArgb(42, 110, 66);
        private static readonly Color UpcomingInk = Color.FromArgb(112, 120, 134);
        private static readonly Color ClusterInk = Color.FromArgb(74, 84, 104);
        private static readonly Color CurrentLine = Color.FromArgb(235, 46, 84, 140);
        private static readonly Color DoneLine = Color.FromArgb(150, 52, 120, 82);
        private static readonly Color UpcomingLine = Color.FromArgb(130, 96, 106, 124);
        private static readonly Color ClusterLine = Color.FromArgb(150, 70, 84, 110);

        private readonly FrameKind _kind;
        private readonly string _caption;
        private readonly int _step;
        private readonly bool _reserveCaption;
        private readonly Control _content;

        private bool _compact;
        private Font _captionFont;
        private StepState _state = StepState.Current;

        public FramePanel(Control content, FrameKind kind,
            string caption = null, int step = 0, bool reserveCaption = false)
        {
            // The frame is built around exactly one content control, and a null one is rejected
            // before anything else is set up.
            _content = content ?? throw new ArgumentNullException("content");
            _kind = kind;
            // A null caption becomes empty, so every caption test below only checks Length.
            _caption = caption ?? "";
            _step = step;
            _reserveCaption = reserveCaption;

            // The outline and title depend on the current size, so the whole frame repaints on
            // every resize, double-buffered.
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw, true);

            Controls.Add(_content);
            // The frame places the content itself, from the content's preferred size; a Fill
            // here would re-run the parent's layout that is itself still measuring it.
            _content.Dock = DockStyle.None;

            AccessibleRole = AccessibleRole.Grouping;
            // A step frame is named from its number and caption, a captioned cluster from its
            // caption alone, and a frame with neither gets no name.
            AccessibleName = step > 0
                ? InvoiceAI.Localization.Strings.Format("Frame_StepName", step, _caption)
                : (_caption.Length > 0 ? _caption : null);
            DescribeState();
        }

        /// <summary>
        /// When the panel sizes itself (auto-sized and undocked), its width follows the
        /// content and the caption instead of keeping its current width.
        /// </summary>
        public bool FitWidth { get; set; }

        public StepState State
        {
            get { return _state; }
            set
            {
                // An unchanged state returns early, so there is no description update or repaint.
                if (_state == value) return;
                _state = value;
                DescribeState();
                Invalidate();
            }
        }

        public FrameKind Kind
        {
            get { return _kind; }
        }

        public string Caption
        {
            get { return _caption; }
        }

        public int Step
        {
            get { return _step; }
        }

        /// <summary>
        /// Drops the title band, so the frame shows neither badge nor caption and draws
        /// a closed outline.
        /// </summary>
        public bool Compact
        {
            get { return _compact; }
            set
            {
                if (_compact == value) return;
                _compact = value;
                PerformLayout();
                Invalidate();
            }
        }

        public bool ShowsCaption
        {
            // The title band is drawn only when there is a caption or a step number, and never
            // when compact.
            get { return !_compact && (_caption.Length > 0 || _step > 0); }
        }

        private bool ReservesCaption
        {
            // With reserveCaption, an uncaptioned frame keeps the same top inset and lowered
            // border as a captioned one while drawing no title.
            get { return !_compact && (_caption.Length > 0 || _step > 0 || _reserveCaption); }
        }

        /// <summary>
        /// The frame's own breathing room between its outline and its content, on all four
        /// sides. The top makes room for the title band, which is why an uncaptioned frame
        /// carries less of it.
        /// </summary>
        public Padding Insets
        {
            get
            {
                int side = _kind == FrameKind.Step ? 8 : 6;
                int bottom = _kind == FrameKind.Step ? 6 : 5;
                return new Padding(side, TopInset, side, bottom);
            }
        }

        public int TopInset
        {
            // For example, a caption font 15 pixels high gives a CaptionHeight of 17, so the
            // content starts 20 pixels down instead of 4.
            get { return ReservesCaption ? CaptionHeight + 3 : 4; }
        }

        public int BorderTop
        {
            // The outline's top edge drops by half the band, so it runs through the middle of the
            // title (8 pixels for a band of 17).
            get { return ReservesCaption ? CaptionHeight / 2 : 0; }
        }

        public int CaptionHeight
        {
            get { return CaptionFont.Height + 2; }
        }

        private Font CaptionFont
        {
            get
            {
                // The caption font is created on first use and cached: 0.75 pt below the frame
                // font, never under 7 pt, and bold only for steps. A 9 pt frame font gives 8.25
                // pt.
                return _captionFont ?? (_captionFont = new Font(
                    Font.FontFamily,
                    Math.Max(7f, Font.Size - 0.75f),
                    _kind == FrameKind.Step ? FontStyle.Bold : FontStyle.Regular));
            }
        }

        protected override void OnFontChanged(EventArgs e)
        {
            // The cached font was derived from the old Font, so it is dropped and rebuilt on next
            // use. Layout runs again because the insets follow the caption height.
            if (_captionFont != null) _captionFont.Dispose();
            _captionFont = null;
            base.OnFontChanged(e);
            PerformLayout();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _captionFont != null) _captionFont.Dispose();
            base.Dispose(disposing);
        }

        public override Size GetPreferredSize(Size proposedSize)
        {
            Padding pad = Insets;
            // For example, a proposed width of 300 with step insets of 8 on each side leaves 284
            // for the content.
            int innerWidth = proposedSize.Width > 0 && proposedSize.Width < UnconstrainedWidth
                ? Math.Max(0, proposedSize.Width - pad.Horizontal)
                : 0;
            Size content = ContentPreferred(innerWidth);

            // The width also covers the title plus CaptionInset on both sides, so a long caption
            // widens the frame instead of overhanging it.
            return new Size(
                Math.Max(content.Width + pad.Horizontal, CaptionExtent() + 2 * CaptionInset),
                content.Height + pad.Vertical);
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);

            Padding pad = Insets;
            int innerWidth = Math.Max(0, ClientSize.Width - pad.Horizontal);

            if (Dock == DockStyle.Top || (AutoSize && Dock == DockStyle.None))
            {
                // A frame that sizes itself to its content measures it against the width
                // it currently has and takes the height the content asks for.
                Size content = ContentPreferred(innerWidth);
                // An auto-sized, undocked frame lets its content be wider than the current inner
                // width. A top-docked frame holds the content to the width it was given.
                int contentWidth = (AutoSize && Dock == DockStyle.None)
                    ? Math.Max(content.Width, innerWidth)
                    : innerWidth;
                _content.SetBounds(pad.Left, pad.Top, contentWidth, content.Height);

                int desiredHeight = content.Height + pad.Vertical;
                if (Dock == DockStyle.Top)
                {
                    // Changing the size raises another layout pass, so the height is written only
                    // when it differs.
                    if (Height != desiredHeight) Height = desiredHeight;
                }
                else
                {
                    // Without FitWidth the frame keeps its current width and adjusts only its
                    // height.
                    int desiredWidth = FitWidth
                        ? Math.Max(content.Width + pad.Horizontal, CaptionExtent() + 2 * CaptionInset)
                        : Width;
                    if (Height != desiredHeight || Width != desiredWidth)
                    {
                        SetBounds(Left, Top, desiredWidth, desiredHeight);
                    }
                }
            }
            else
            {
                // Docked Fill (or anchored): the host already fixed our size.
                _content.SetBounds(pad.Left, pad.Top, innerWidth,
                    Math.Max(0, ClientSize.Height - pad.Vertical));
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Below 8 pixels there is no room for two corners of radius 4, so nothing is drawn.
            if (Width < 8 || Height < 8) return;

            Graphics graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            int top = BorderTop;
            // The half-pixel offset puts the line on pixel centres, and the 1.5 margin keeps a pen
            // up to 1.8 wide inside the client area.
            RectangleF bounds = new RectangleF(
                0.5f, top + 0.5f, Width - 1.5f, Height - top - 1.5f);

            float gapStart = 0, gapEnd = 0;
            // Without a title both gap ends stay 0, which OpenOutline treats as no gap.
            if (ShowsCaption) PaintCaption(graphics, out gapStart, out gapEnd);

            using (GraphicsPath path = OpenOutline(bounds, CornerRadius, gapStart, gapEnd))
            using (Pen pen = new Pen(LineColor, LineWidth))
            {
                graphics.DrawPath(pen, path);
            }
        }

        /// <summary>
        /// Paints the badge and caption on the outline's own line and reports the span
        /// of outline to leave open for them to sit in (border-box style).
        /// </summary>
        private void PaintCaption(Graphics graphics, out float gapStart, out float gapEnd)
        {
            float x = CaptionInset;
            gapStart = x - CaptionGap;
            int band = CaptionHeight;

            if (_step > 0)
            {
                // The badge is a circle one pixel smaller than the band. CaptionExtent reserves
                // the same CaptionHeight - 1.
                float size = band - 1;
                RectangleF badge = new RectangleF(x, 0.5f, size, size);
                using (SolidBrush ink = new SolidBrush(Ink))
                {
                    graphics.FillEllipse(ink, badge);
                }

                using (StringFormat center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap })
                using (SolidBrush white = new SolidBrush(Color.White))
                {
                    // A finished step shows a check mark in a symbol font. The other states show
                    // the step number in the frame's own family.
                    using (Font digit = _state == StepState.Done
                        ? new Font("Segoe UI Symbol", Math.Max(6f, Font.Size - 2f), FontStyle.Bold)
                        : new Font(Font.FontFamily, Math.Max(6f, Font.Size - 1.5f), FontStyle.Bold))
                    {
                        graphics.DrawString(_state == StepState.Done ? CheckMark : _step.ToString(),
                            digit, white, new RectangleF(badge.X, badge.Y + 0.5f, badge.Width, badge.Height), center);
                    }
                }
                x += size + BadgeGap;
            }

            if (_caption.Length > 0)
            {
                // Typographic format measures without the default extra padding, so the gap
                // closely fits the text. The 2 pixels are slack for the last glyph.
                using (StringFormat format = new StringFormat(StringFormat.GenericTypographic)
                {
                    LineAlignment = StringAlignment.Center,
                    FormatFlags = StringFormatFlags.NoWrap
                })
                using (SolidBrush ink = new SolidBrush(Ink))
                {
                    SizeF measured = graphics.MeasureString(_caption, CaptionFont, int.MaxValue, format);
                    graphics.DrawString(_caption, CaptionFont, ink,
                        new RectangleF(x, 0, measured.Width + 2, band), format);
                    x += measured.Width + 2;
                }
            }
            else
            {
                // A caption-less band always has a badge here, so the gap added after the badge is
                // taken back and the opening ends at the badge.
                x -= BadgeGap;
            }

            // The opening extends CaptionGap past the title on both sides. With CaptionInset 10,
            // it starts at x = 6.
            gapEnd = x + CaptionGap;
        }

        private void DescribeState()
        {
            // Only numbered steps carry a state description.
            if (_step > 0)
            {
                AccessibleDescription = InvoiceAI.Localization.Strings.Get(
                    _state == StepState.Done ? "Frame_StepDone"
                    : _state == StepState.Current ? "Frame_StepCurrent"
                    : "Frame_StepUpcoming");
            }
        }

        private Color Ink
        {
            get
            {
                // A cluster uses one colour whatever its state.
                if (_kind == FrameKind.Cluster) return ClusterInk;
                switch (_state)
                {
                    case StepState.Done: return DoneInk;
                    case StepState.Upcoming: return UpcomingInk;
                    default: return StepInk;
                }
            }
        }

        private Color LineColor
        {
            get
            {
                if (_kind == FrameKind.Cluster) return ClusterLine;
                switch (_state)
                {
                    case StepState.Done: return DoneLine;
                    case StepState.Upcoming: return UpcomingLine;
                    default: return CurrentLine;
                }
            }
        }

        private float LineWidth
        {
            get
            {
                if (_kind == FrameKind.Cluster) return 1f;
                // The current step is marked by a heavier line.
                return _state == StepState.Current ? 1.8f : 1.2f;
            }
        }

        private Size ContentPreferred(int innerWidth)
        {
            // Containers are measured against the frame's inner width; anything else is
            // measured free-form.
            if (_content is WrapPanel || _content is StackPanel)
            {
                return _content.GetPreferredSize(new Size(innerWidth, 0));
            }
            return _content.GetPreferredSize(Size.Empty);
        }

        private int CaptionExtent()
        {
            if (!ShowsCaption) return 0;
            int extent = 0;
            // This mirrors PaintCaption: badge width, BadgeGap only when a caption follows, the
            // text, and CaptionGap on both sides. A band of 17 with 60-pixel text gives 16 + 5 +
            // 60 + 8 = 89.
            if (_step > 0) extent += CaptionHeight - 1 + (_caption.Length > 0 ? BadgeGap : 0);
            if (_caption.Length > 0)
            {
                extent += TextRenderer.MeasureText(_caption, CaptionFont,
                    new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding).Width;
            }
            return extent + 2 * CaptionGap;
        }

        /// <summary>
        /// A rectangle outline that stops at the leading edge of <paramref name="gapStart"/>
        /// and resumes at the trailing edge of <paramref name="gapEnd"/>, so the title reads
        /// as lying across the border rather than inside it.
        /// A zero-width gap degenerates to the closed outline.
        /// </summary>
        private static GraphicsPath OpenOutline(RectangleF bounds, float radius,
            float gapStart, float gapEnd)
        {
            GraphicsPath path = new GraphicsPath();
            float d = radius * 2;
            // Equal or reversed ends, including both 0, mean a closed outline.
            bool hasGap = gapEnd > gapStart;
            // The opening is clamped so it never cuts into the corner arcs.
            float leadEnd = hasGap
                ? Math.Max(bounds.Left + radius, gapStart)
                : bounds.Left + radius;
            // Without a gap the trailing run spans the whole top edge back to the start, and the
            // zero-length leading run leaves nothing open.
            float trailStart = hasGap
                ? Math.Min(bounds.Right - radius, gapEnd)
                : bounds.Left + radius;

            // Top: leading run, top-left corner, left side, bottom-left corner, bottom,
            // bottom-right corner, right side, top-right corner, trailing run.
            path.AddLine(leadEnd, bounds.Top, bounds.Left + radius, bounds.Top);
            // Negative sweeps trace the outline anticlockwise from the opening's left end round to
            // its right end. The figure is never closed, so no segment crosses the opening.
            path.AddArc(bounds.Left, bounds.Top, d, d, 270, -90);
            path.AddLine(bounds.Left, bounds.Top + radius, bounds.Left, bounds.Bottom - radius);
            path.AddArc(bounds.Left, bounds.Bottom - d, d, d, 180, -90);
            path.AddLine(bounds.Left + radius, bounds.Bottom, bounds.Right - radius, bounds.Bottom);
            path.AddArc(bounds.Right - d, bounds.Bottom - d, d, d, 90, -90);
            path.AddLine(bounds.Right, bounds.Bottom - radius, bounds.Right, bounds.Top + radius);
            path.AddArc(bounds.Right - d, bounds.Top, d, d, 0, -90);
            path.AddLine(bounds.Right - radius, bounds.Top, trailStart, bounds.Top);
            // The caller owns and disposes the returned path.
            return path;
        }
    }
}
