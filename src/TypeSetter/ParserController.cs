/*
 * Turns markup text or files into a cell tree. Each parse gets a new CellParser, given a root font
 * from the shared font factory and this controller, whose Process methods then write frame,
 * margin, width, alignment and font settings onto the cells. The constructor fixes mode,
 * ligatures, kerning and the factory, then filters the requested face through FontFaceFilter,
 * whose fallback depends on the subclass's PreferMonospaced. Derived controllers override the
 * Process methods to clamp or drop settings before calling these base versions. CurrentNode and
 * CurrentCell are settable slots for the parser.
 */
namespace Brimerel.MethodEditor.DataProcessing.TypeSetter {
    using System;
    using System.Text;
    using System.Xml;

    public abstract class ParserController {
        /// <summary>
        /// Built once in the constructor from the final ligature, kerning and mode values; the root
        /// fonts of the parse methods and the fonts for new faces all come from it.
        /// </summary>
        private FontInfo.Factory m_factory;

        // -- Interface --

        public ParserController(Mode mode, string fontName, double fontSize, Ligatures fontLigatures, Kerning fontKerning, IResourceResolver resolver) {
            Mode = mode;
            FontName = "Arial";
            FontSize = fontSize;
            // Unicode mode forces ligatures and kerning off, whatever the caller asked. The
            // factory below reads these stored values, so they must be set before it.
            Ligatures = mode == Mode.Unicode ? Ligatures.None : fontLigatures;
            Kerning = mode == Mode.Unicode ? Kerning.None : fontKerning;
            m_factory = new FontInfo.Factory(Ligatures, Kerning, Mode);
            // Must run after the factory exists, because FontFaceFilter calls it. It also reads
            // the virtual PreferMonospaced during base construction, so an override must not
            // depend on fields set in a derived constructor.
            FontName = FontFaceFilter(fontName);
            Resolver = resolver;
        }

        public IResourceResolver Resolver { get; private set; }

        public Mode Mode { get; private set; }

        public string FontName { get; private set; }

        protected abstract bool PreferMonospaced { get; }

        /// <summary>
        /// The requested family is kept only when the factory maps it back to the same name,
        /// ignoring case. Any name mapped to a different family becomes Courier New when
        /// PreferMonospaced is true and Arial otherwise.
        /// </summary>
        protected virtual string FontFaceFilter(string fontName) {
            string mapped = m_factory.TrueFontFamily(fontName);

            // sensible mapping found
            if (fontName.Equals(mapped, StringComparison.InvariantCultureIgnoreCase))
                return fontName;

            // fall backs
            return PreferMonospaced ? "Courier New" : "Arial";
        }

        public double FontSize { get; private set; }

        public Ligatures Ligatures { get; private set; }

        public Kerning Kerning { get; private set; }

        public ICell ParseText(string content, out Exception exception) {
            // Each call builds a fresh parser with a font that is not italic, bold or underlined,
            // in FontName at FontSize. The parser's ResultException goes out through the out
            // parameter, together with its Result.
            var parser = new CellParser(m_factory.Create(FontName, false, false, false, FontSize), this);
            parser.ProcessText(content);
            exception = parser.ResultException;
            return parser.Result;
        }

        public ICell ParseFile(string fileName, out Exception exception) {
            var parser = new CellParser(m_factory.Create(FontName, false, false, false, FontSize), this);
            parser.ProcessFile(fileName);
            exception = parser.ResultException;
            return parser.Result;
        }

        public ICell ParseFile(string fileName, Encoding encoding, out Exception exception) {
            var parser = new CellParser(m_factory.Create(FontName, false, false, false, FontSize), this);
            parser.ProcessFile(fileName, encoding);
            exception = parser.ResultException;
            return parser.Result;
        }

        // -- Internal members for use by cell parsers only --

        internal XmlReader CurrentNode { get; set; }
        internal Cell CurrentCell { get; set; }

        internal virtual void ProcessImage(
              ImageCell cell, ref BoxCell box
            , double frameWidth, IExtents outerMargin, IExtents innerMargin, bool inline
        ) {
            box.Inline = inline;
            box.FrameWidth = frameWidth;
            box.FramePosition = Edges.All;
            box.OuterMargin = Extents.CreateFrom(outerMargin);
            box.InnerMargin = Extents.CreateFrom(innerMargin);
        }

        internal virtual void ProcessNewline(NewlineCell cell, double distance, double factor, bool paragraph) {
            // A paragraph replaces any given factor with the square root of two, about 1.414. A
            // positive factor then wins over distance. A positive distance is used only when the
            // factor is zero or less, and with neither the cell falls back to factor 1. Example:
            // factor 0 and distance 12 give DistanceFactor 0 and DistanceToNextLine 12.
            if (paragraph)
                factor = Math.Sqrt(2);
            if (factor > 0) {
                cell.DistanceFactor = factor;
                cell.DistanceToNextLine = 0;
            } else if (distance > 0) {
                cell.DistanceFactor = 0;
                cell.DistanceToNextLine = distance;
            } else {
                cell.DistanceFactor = 1;
                cell.DistanceToNextLine = 0;
            }
        }

        /// <summary>
        /// Default leaves the font unchanged and Regular swaps in the regular variant. Any other
        /// value layers bold, italic and underline in that order, so Bold|Italic yields a bold
        /// italic font. The result is always written back to the cell.
        /// </summary>
        private void ApplyStyle(Cell cell, TextFormat fontStyle) {
            var font = (FontInfo)cell.Font;
            if (fontStyle != TextFormat.Default) {
                if (fontStyle == TextFormat.Regular) {
                    font = (FontInfo)font.AsRegular();
                } else {
                    if ((fontStyle & TextFormat.Bold) != 0)
                        font = (FontInfo)font.AsBold();
                    if ((fontStyle & TextFormat.Italic) != 0)
                        font = (FontInfo)font.AsItalic();
                    if ((fontStyle & TextFormat.Underlined) != 0)
                        font = (FontInfo)font.AsUnderLine();
                }
            }
            cell.Font = font;
        }

        /// <summary>
        /// Face, size and style are applied in that order. A new face keeps the current italic,
        /// bold, underline and point size. A size is taken only when above zero, so NaN or 0 keeps
        /// the size. cell.Font is set before ApplyStyle because ApplyStyle reads the font back from
        /// the cell.
        /// </summary>
        internal virtual void ProcessSpan(TextCell cell, string fontFace, double fontSize, TextFormat? fontStyle) {
            var font = (FontInfo)cell.Font;
            if (fontFace != null)
                font = m_factory.Create(FontFaceFilter(fontFace), font.Italic, font.Bold, font.Underline, font.SizeInPoints);
            if (fontSize > 0)
                font = (FontInfo)font.InPoints(fontSize);
            cell.Font = font;
            if (fontStyle.HasValue)
                ApplyStyle(cell, fontStyle.Value);
        }

        /// <summary>
        /// Same face and size handling as ProcessSpan, without a style step.
        /// </summary>
        internal virtual void ProcessCellRendering(BoxCell cell, string fontFace, double fontSize) {
            var font = (FontInfo)cell.Font;
            if (fontFace != null)
                font = m_factory.Create(FontFaceFilter(fontFace), font.Italic, font.Bold, font.Underline, font.SizeInPoints);
            if (fontSize > 0)
                font = (FontInfo)font.InPoints(fontSize);
            cell.Font = font;
        }

        internal virtual void ProcessTable(
              TableCell cell, BoxCell box
            , double frameWidth, IExtents outerMargin, IExtents innerMargin, bool inline, bool overlap, double? preferredWidth
        ) {
            box.Inline = inline;
            box.FrameWidth = frameWidth;
            box.FramePosition = Edges.All;
            box.OuterMargin = Extents.CreateFrom(outerMargin);
            box.InnerMargin = Extents.CreateFrom(innerMargin);
            // Preferred width becomes the inner width by subtracting frameWidth and the horizontal
            // extents of both margins. For example, 100 with frame 1, outer 4 and inner 2 gives
            // 93.
            if (preferredWidth.HasValue)
                cell.PreferredWidth = preferredWidth.Value - (frameWidth + outerMargin.HorizontalExtents + innerMargin.HorizontalExtents);
            cell.CellFramesOverlap = overlap;
        }

        internal virtual void ProcessTableColumn(
            BoxCell cell, double width, double frameWidth, Edges framePosition, IExtents innerMargin, 
            Alignment? alignment, TextFormat? style
        ) {
            // A negative width gives a Fixed column of width 0; zero or more gives a Fill column
            // with that width.
            if (width < 0) {
                cell.WidthSpecifier = WidthSpecifier.Fixed;
                cell.Width = 0;
            } else {
                cell.WidthSpecifier = WidthSpecifier.Fill;
                cell.Width = width;
            }
            cell.FrameWidth = frameWidth;
            cell.FramePosition = framePosition;
            // A null innerMargin keeps the cell's current inner margin.
            if (innerMargin != null)
                cell.InnerMargin = Extents.CreateFrom(innerMargin);
            if (alignment.HasValue) {
                Alignment align = alignment.Value;
                // When the horizontal or vertical part of the alignment equals Default, the cell's
                // existing bits for that axis are OR-ed in. Passing only a vertical alignment
                // therefore keeps the current horizontal one.
                if ((align & Alignment.HorizontalMask) == Alignment.Default)
                    align |= cell.Alignment & Alignment.HorizontalMask;
                if ((align & Alignment.VerticalMask) == Alignment.Default)
                    align |= cell.Alignment & Alignment.VerticalMask;
                cell.Alignment = align;
            }
            if (style.HasValue)
                ApplyStyle(cell, style.Value);
        }

        /// <summary>
        /// Unlike a column, a row never touches width and changes only the settings passed as
        /// non-null.
        /// </summary>
        internal virtual void ProcessTableRow(BoxCell cell, double? frameWidth, Edges? framePosition, IExtents innerMargin, Alignment? alignment, TextFormat? style) {
            if (frameWidth.HasValue)
                cell.FrameWidth = frameWidth.Value;
            if (framePosition.HasValue)
                cell.FramePosition = framePosition.Value;
            if (innerMargin != null)
                cell.InnerMargin = Extents.CreateFrom(innerMargin);
            if (alignment.HasValue) {
                Alignment align = alignment.Value;
                if ((align & Alignment.HorizontalMask) == Alignment.Default)
                    align |= cell.Alignment & Alignment.HorizontalMask;
                if ((align & Alignment.VerticalMask) == Alignment.Default)
                    align |= cell.Alignment & Alignment.VerticalMask;
                cell.Alignment = align;
            }
            if (style.HasValue)
                ApplyStyle(cell, style.Value);
        }

        internal virtual void ProcessTableCell(
            BoxCell cell, double? width, Edges? combine, double? frameWidth, Edges? framePosition,
            IExtents innerMargin, Alignment? alignment, TextFormat? style
        ) {
            if (width.HasValue) {
                if (width < 0) {
                    cell.WidthSpecifier = WidthSpecifier.Fixed;
                    cell.Width = 0;
                } else {
                    cell.WidthSpecifier = WidthSpecifier.Fill;
                    cell.Width = width.Value;
                }
            }
            // This runs after the width handling, so combining with the left neighbour overrides
            // any given width with ColumnContinuation and 0.
            if (combine.HasValue &&
                (combine.Value & Edges.Left) != 0
            ) {
                cell.WidthSpecifier = WidthSpecifier.ColumnContinuation;
                cell.Width = 0;
            }
            if (frameWidth.HasValue)
                cell.FrameWidth = frameWidth.Value;
            if (framePosition.HasValue)
                cell.FramePosition = framePosition.Value;
            if (innerMargin != null)
                cell.InnerMargin = Extents.CreateFrom(innerMargin);
            if (alignment.HasValue) {
                Alignment align = alignment.Value;
                if ((align & Alignment.HorizontalMask) == Alignment.Default)
                    align |= cell.Alignment & Alignment.HorizontalMask;
                if ((align & Alignment.VerticalMask) == Alignment.Default)
                    align |= cell.Alignment & Alignment.VerticalMask;
                cell.Alignment = align;
            }
            if (style.HasValue)
                ApplyStyle(cell, style.Value);
        }
    }
} // namespace Brimerel.MethodEditor.DataProcessing.TypeSetter
