/*
 * Keeps the caller's face, size, ligatures and kerning but narrows other settings. Images and
 * tables never render inline, tables never overlap cell frames, and newline spacing always
 * resolves to factor 1. Columns frame all edges, as do rows when a frame position is given.
 */
namespace Brimerel.MethodEditor.DataProcessing.TypeSetter {
    public class ProportionalParserController : ParserController {
        public ProportionalParserController(Mode mode, string fontName, double fontSize, Ligatures fontLigatures, Kerning fontKerning, IResourceResolver resolver)
            : base(mode, fontName, fontSize, fontLigatures, fontKerning, resolver) {
        }

        protected override bool PreferMonospaced {
            get { return false; }
        }

        internal override void ProcessImage(ImageCell cell, ref BoxCell box, double frameWidth, IExtents outerMargin, IExtents innerMargin, bool inline) {
            base.ProcessImage(cell, ref box, frameWidth, outerMargin, innerMargin, false);
        }

        /// <summary>
        /// Whatever distance, factor and paragraph say, the base call ends with DistanceFactor 1
        /// and DistanceToNextLine 0.
        /// </summary>
        internal override void ProcessNewline(NewlineCell cell, double distance, double factor, bool paragraph) {
            base.ProcessNewline(cell, 0, 1, false);
        }

        internal override void ProcessSpan(TextCell cell, string fontFace, double fontSize, TextFormat? fontStyle) {
            base.ProcessSpan(cell, fontFace, fontSize, fontStyle);
        }

        internal override void ProcessCellRendering(BoxCell cell, string fontFace, double fontSize) {
            base.ProcessCellRendering(cell, fontFace, fontSize);
        }

        internal override void ProcessTable(TableCell cell, BoxCell box, double frameWidth, IExtents outerMargin, IExtents innerMargin, bool inline, bool overlap, double? preferredWidth) {
            base.ProcessTable(cell, box, frameWidth, outerMargin, innerMargin, false, false, preferredWidth);
        }

        internal override void ProcessTableColumn(BoxCell cell, double width, double frameWidth, Edges framePosition, IExtents innerMargin, Alignment? alignment, TextFormat? style) {
            // Columns frame all four edges, whatever position is passed.
            base.ProcessTableColumn(cell, width, frameWidth, Edges.All, innerMargin, alignment, style);
        }

        internal override void ProcessTableRow(BoxCell cell, double? frameWidth, Edges? framePosition, IExtents innerMargin, Alignment? alignment, TextFormat? style) {
            // A given frame position becomes Edges.All, while null stays null so the row keeps its
            // current position.
            base.ProcessTableRow(cell, frameWidth, framePosition.HasValue ? Edges.All : framePosition, innerMargin, alignment, style);
        }
    }
} // namespace Brimerel.MethodEditor.DataProcessing.TypeSetter
