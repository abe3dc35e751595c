namespace Brimerel.MethodEditor.DataProcessing.TypeSetter {
    using System;

    /// <summary>
    /// Makes the parser produce character output: font faces and sizes, frames, margins, paragraph
    /// spacing and images are all ignored.
    /// </summary>
    public class MonospacedParserController : ParserController {
        public MonospacedParserController(Mode mode, string fontName, double fontSize, IResourceResolver resolver)
            : base(mode, fontName, fontSize, Ligatures.None, Kerning.None, resolver) {
        }

        /// <summary>
        /// Returns true, so an unknown font face falls back to the monospaced font.
        /// </summary>
        protected override bool PreferMonospaced {
            get { return true; }
        }

        /// <summary>
        /// Implements the embedding of an image (can be changed to allow for embedding other types of images)
        /// </summary>
        /// <param name="cell">the image cell to render - it's never used for an inline image</param>
        /// <param name="box">the layout rendering will be applied to the (possibly) new instance</param>
        /// <param name="frameWidth">the frame width</param>
        /// <param name="outerMargin">outer margin - if the frame width is greater than 0</param>
        /// <param name="innerMargin">gross distance between frame and content - if the frame width is greater than 0</param>
        /// <param name="inline">whether the resulting box should be rendered inline; SpanCell only</param>
        internal override void ProcessImage(
              ImageCell cell, ref BoxCell box
            , double frameWidth, IExtents outerMargin, IExtents innerMargin, bool inline
        ) {
            // Setting the box to null tells the caller that this image gets no box, so images are
            // left out of character output.
            box = null; // do not render images in monospaced context - at the moment
        }

        /// <summary>
        /// Applies rendering to this cell-class-specific charachteristics
        /// </summary>
        /// <param name="cell">the cell instance the class charachteristics is to apply to rendering</param>
        /// <param name="distance">distance to next line</param>
        /// <param name="factor">factor to the system specific distance to next line</param>
        /// <param name="paragraph">whether this newline is in fact a paragraph - typographical standard distance</param>
        internal override void ProcessNewline(NewlineCell cell, double distance, double factor, bool paragraph) {
            // Every line break advances exactly one line; paragraph and custom distances are
            // ignored so the output stays on the character grid.
            base.ProcessNewline(cell, 0, 1, false);
        }

        /// <summary>
        /// Applies rendering to this cell-class-specific charachteristics
        /// </summary>
        /// <param name="cell">the cell instance the class charachteristics is to apply to rendering</param>
        /// <param name="fontFace">replaces inherited font family</param>
        /// <param name="fontSize">optional font size in points - double.NaN indicates: size is to remain unchanged</param>
        /// <param name="fontStyle">whether to transform the inherited style: normal is default (&lt;span&gt; only), regular is explicit, null for &lt;rendering&gt; as no style changes are allowed</param>
        internal override void ProcessSpan(TextCell cell, string fontFace, double fontSize, TextFormat? fontStyle) {
            // Passes no face and a size of 0 so the inherited font is kept; only the style (bold,
            // italic, underline) still applies.
            base.ProcessSpan(cell, null, 0, fontStyle);
        }

        /// <summary>
        /// Applies rendering to this cell-class-specific charachteristics
        /// </summary>
        /// <param name="cell">the cell instance the class charachteristics is to apply to rendering</param>
        /// <param name="fontFace">replaces inherited font family</param>
        /// <param name="fontSize">optional font size in points - double.NaN indicates: size is to remain unchanged</param>
        internal override void ProcessCellRendering(BoxCell cell, string fontFace, double fontSize) {
            // Passes no face and a size of 0, so the inherited font stays unchanged.
            base.ProcessCellRendering(cell, null, 0);
        }

        /// <summary>
        /// Implements the embedding of a table block (can be changed to allow for embedding cascaded frames)
        /// </summary>
        /// <param name="cell">the page cell to render</param>
        /// <param name="box">the layout rendering will be applied to the box</param>
        /// <param name="frameWidth">the frame width</param>
        /// <param name="outerMargin">outer margin - if the frame width is greater than 0</param>
        /// <param name="innerMargin">gross distance between frame and content - if the frame width is greater than 0</param>
        /// <param name="inline">whether the resulting box should be rendered inline</param>
        /// <param name="overlap">adjacent lines are rendered on top of each other</param>
        /// <param name="preferredWidth">preferred width of the table</param>
        internal override void ProcessTable(
              TableCell cell, BoxCell box
            , double frameWidth, IExtents outerMargin, IExtents innerMargin, bool inline, bool overlap, double? preferredWidth
        ) {
            // Rounds the preferred width to a whole number of characters before the base class
            // derives the content width from it.
            if (preferredWidth.HasValue)
                preferredWidth = Math.Round(preferredWidth.Value);
            // render frames, overlap, inline and margin in an own page rendering instance with fixed rendering setup for monospaced output mode
            base.ProcessTable(cell, box, 0, Extents.CreateFrom(0), Extents.CreateFrom(0), false, false, preferredWidth);
        }

        /// <summary>
        /// Applies rendering to this class charachteristics: from width, frame and alignment down to the cell.
        /// </summary>
        /// <param name="cell">the cell to apply charachteristics and rendering to</param>
        /// <param name="width">the maximum width (in type sizes based standard units)</param>
        /// <param name="framePosition">may send inner or outer part of frameWidth</param>
        /// <param name="frameWidth">distance between frames - horizontal and vertical</param>
        /// <param name="innerMargin">inner margin overriding inner margin specification of cascaded boxes</param>
        /// <param name="alignment">applied alignment - complemented if either vertical or horizontal alignment are 'Default'</param>
        internal override void ProcessTableColumn(BoxCell cell, double width, double frameWidth, Edges framePosition, IExtents innerMargin, Alignment? alignment, TextFormat? style) {
            // render frames, overlap, inline and margin in an own page rendering instance with fixed rendering setup for monospaced output mode
            base.ProcessTableColumn(cell, width, 0, Edges.None, Extents.CreateFrom(0), alignment, style);
        }

        /// <summary>
        /// Applies rendering to this class charachteristics: from width, frame and alignment down to the cell.
        /// </summary>
        /// <param name="cell">the cell to apply charachteristics and rendering to</param>
        /// <param name="frameWidth">distance between frames - horizontal and vertical</param>
        /// <param name="innerMargin">inner margin overriding inner margin specification of cascaded boxes</param>
        /// <param name="alignment">applied alignment - complemented if either vertical or horizontal alignment are 'Default'</param>
        internal override void ProcessTableRow(BoxCell cell, double? frameWidth, Edges? framePosition, IExtents innerMargin, Alignment? alignment, TextFormat? style) {
            // render frames, overlap, inline and margin in an own page rendering instance with fixed rendering setup for monospaced output mode
            base.ProcessTableRow(cell, null, null, null, null, null);
        }
    }
} // namespace Brimerel.MethodEditor.DataProcessing.TypeSetter
