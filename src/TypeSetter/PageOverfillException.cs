/*
 * Signals that an object cannot fit the current page height. The height it reports adds the
 * minimum inner height to the vertical extents of every enclosing box: its inner margin, its outer
 * margin and its frame.
 */
namespace Brimerel.MethodEditor.DataProcessing.TypeSetter {
    using System;

    public class PageOverfillException : Exception {
        internal PageOverfillException(PartialLayoutObject[] stack, double minimumInnerHeight)
            : base("Layout desired for an object that is too big for the current page height.") {
            // Entries whose cell is not a box add nothing. For example, an inner height of 50
            // inside one box with margins of 2 and 4 and a frame of 1 gives 57.
            foreach (var partial in stack) {
                IBoxCell box = partial.Cell as IBoxCell;
                if (box != null) {
                    minimumInnerHeight += box.InnerMargin.VerticalExtents;
                    minimumInnerHeight += box.OuterMargin.VerticalExtents;
                    minimumInnerHeight += box.Frame.VerticalExtents;
                }
            }
            MinimumHeight = minimumInnerHeight;
            Stack = stack;
        }

        internal PartialLayoutObject[] Stack { get; private set; }
        public double MinimumHeight { get; private set; }
    }
} // namespace Brimerel.MethodEditor.DataProcessing.TypeSetter
