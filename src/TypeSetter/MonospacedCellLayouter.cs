namespace Brimerel.MethodEditor.DataProcessing.TypeSetter {
    using System;

    /// <summary>
    /// Lays out cells on a character grid: every character is one unit wide and every line one unit
    /// high, so widths and offsets are whole character counts.
    /// </summary>
    internal class MonospacedCellLayouter : CellLayouter {
        // -- Interface --

        internal MonospacedCellLayouter(double pageWidth, double pageHeight)
            : base(pageWidth, pageHeight) {
        }

        // -- Abstract implementation --

        /// <summary>
        /// determines the desired (preferred) and minimum width of a cell's text content, 
        /// WITHOUT APPLYING ANY &lt;"fill"&gt; WIDTH SPECIFICATION.
        /// </summary>
        /// <param name="cell">the cell</param>
        /// <param name="width">the desired width the cell is expanded to as basis for filling</param>
        /// <param name="minimum">the minimum width, the cell would be expanded to for column alignment</param>
        protected override void ContentWidth(ITextCell cell, out double width, out double minimum) {
            // A null text counts as empty, so it needs no width at all.
            string content = cell.Text;
            if (content == null) {
                width = 0;
                minimum = 0;
                return;
            }
            // The preferred width is the full text length; the minimum is one character, so any
            // non-empty text can still be broken down to a single column, e.g. "abc" gives width 3
            // and minimum 1.
            width = content.Length;
            minimum = content.Length > 0 ? 1 : 0;
        }

        /// <summary>
        /// determines the font height under the perspective for this layout
        /// </summary>
        /// <param name="font">the font of the cell content</param>
        protected override double GetFontHeight(IFontInfo font) {
            // Every font is one line high in character output, whatever its point size.
            return 1;
        }

        /// <summary>
        /// determines the offset to the right, the spare width of the whole box is to be distributed (distributing space)
        /// </summary>
        /// <param name="box">the box cell; evaluated alignment specification</param>
        protected override double DistributeHorizontalSpace(IBoxCell box, double spareWidth) {
            switch (box.Alignment & Alignment.HorizontalMask) {
                case Alignment.Left:
                    return 0;
                case Alignment.Center:
                    // Rounds the spare width and gives the extra unit of an odd split to the right
                    // side, e.g. a spare of 5 gives an offset of 2 on the left.
                    return (int)(spareWidth + 0.5) / 2;
                case Alignment.Right:
                    // Any horizontal alignment other than left, center or right falls through to a
                    // left offset of 0.
                    return spareWidth;
            }
            return 0;
        }

        /// <summary>
        /// determines the offset to the bottom, the spare height of the box is to be distributed (distributing space)
        /// </summary>
        /// <param name="box">the box cell; evaluated alignment specification</param>
        protected override double DistributeVerticalSpace(IBoxCell box, double spareHeight) {
            switch (box.Alignment & Alignment.VerticalMask) {
                case Alignment.Top:
                    return 0;
                case Alignment.Middle:
                    // Same rounding as in the horizontal case: a spare of 3 gives an offset of 1
                    // at the top and 2 at the bottom.
                    return (int)(spareHeight + 0.5) / 2;
                case Alignment.Bottom:
                    return spareHeight;
            }
            return 0;
        }

        /// <summary>
        /// splits the text cell at current layout offset, or - if offset is zero - at a maximum width, the position writer may need to break the line within
        /// </summary>
        /// <param name="text">the target cell</param>
        /// <param name="cellWidth">available space within the parent box to lay out this cell</param>
        /// <param name="offset">already used textual width to lay out this cell - must be set to zero, if offset is zero after shortening the offered space to an integer number of space units</param>
        /// <returns>whether a split at offset is desired (even if zero)</returns>
        protected override bool SplitCell(ITextCell text, double cellWidth, double offset) {
            // Rounds the remaining width to whole characters, e.g. cellWidth 10 and offset 7.4
            // give 3 characters.
            int availableSpace = (int)(cellWidth - offset + 0.5);
            // No room is left. At the start of a line one character is still placed so the layout
            // always moves on; otherwise the cell goes to the next line.
            if (availableSpace == 0) {
                if (offset < Epsilon) {
                    if (text.Text.Length > 1)
                        InsertTextSplit(text, 1);
                    return true;
                }
                return false;
            }
            // A position greater than zero means a break point was found within the available
            // space.
            int splitPos = FindTextSplit(text, availableSpace);
            if (splitPos > 0) {
                if (text.Text.Length > 1)
                    InsertTextSplit(text, splitPos);
                return true;
            }
            // No break point was found, but the line is empty, so the text is cut hard at the
            // available width (at least one character). Without this, an unbreakable word wider
            // than the line would never be placed.
            if (offset < Epsilon) {
                int nominalShrink = Math.Max(1, availableSpace);
                InsertTextSplit(text, nominalShrink);
                return true;
            }
            // The line already has content, so the whole cell moves to the next line.
            return false;
        }
    }
} // namespace Brimerel.MethodEditor.DataProcessing.TypeSetter
