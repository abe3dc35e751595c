/*
 * Holds a cell in a layout stack with its progress. OperatedLine starts at -1, OperatedElement at
 * null and SpareHeight at 0 until layout sets them.
 */
namespace Brimerel.MethodEditor.DataProcessing.TypeSetter {
    public class PartialLayoutObject {
        public PartialLayoutObject(ICell cell) {
            Cell = cell;
            OperatedLine = -1;
            OperatedElement = null;
        }

        public ICell Cell { get; set; }
        public int OperatedLine { get; set; }
        public ICell OperatedElement { get; set; }
        public double SpareHeight { get; set; }
    }
} // namespace Brimerel.MethodEditor.DataProcessing.TypeSetter
