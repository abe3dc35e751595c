/*
 * Proportional layouter that adds nothing to CellLayouter beyond passing the page width and height
 * on.
 */
namespace Brimerel.MethodEditor.DataProcessing.TypeSetter {
    public class ProportionalCellLayouter : CellLayouter {
        // -- Interface --

        public ProportionalCellLayouter(double pageWidth, double pageHeight)
            : base(pageWidth, pageHeight) {
        }
    }
} // namespace Brimerel.MethodEditor.DataProcessing.TypeSetter
