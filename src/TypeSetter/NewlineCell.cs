namespace Brimerel.MethodEditor.DataProcessing.TypeSetter {
    // for internal use only
    internal class NewlineCell : Cell, INewlineCell {
        // -- Interface --

        internal NewlineCell(IFontInfo font)
            : base(font) {
            // The content is always one newline, whichever constructor is used.
            base.Content = "\n";
        }

        internal NewlineCell(ICell formatSource)
            : base(formatSource) {
            base.Content = "\n";
        }

        /// <summary>
        /// replicate a reference cell
        /// </summary>
        /// <param name="reference">original newline cell</param>
        public void CopyFormatFrom(INewlineCell reference) {
            // The spacing fields are copied before the base format is copied.
            DistanceToNextLine = reference.DistanceToNextLine;
            DistanceFactor = reference.DistanceFactor;
            Insertion = reference.Insertion;
            base.CopyFormatFrom(reference);
        }

        /// <summary>
        /// replicate a reference cell
        /// </summary>
        /// <param name="reference">original newline cell</param>
        public override void CopyFormatFrom(ICell reference) {
            // Sends newline references to the typed overload so their spacing is copied too; any
            // other cell only gets the base format.
            INewlineCell sample = reference as INewlineCell;
            if (sample != null)
                CopyFormatFrom(sample);
            else
                base.CopyFormatFrom(reference);
        }

        /// <summary>
        /// replicate a reference cell
        /// </summary>
        /// <param name="reference">original newline cell</param>
        public void CopyFrom(INewlineCell reference) {
            base.CopyFrom(reference);
        }

        public double DistanceToNextLine { get; set; }

        public double DistanceFactor { get; set; }

        public double Insertion { get; set; }

        /// <summary>
        /// Creates a new empty newline that shares this cell's font.
        /// </summary>
        public override ICell CreateEmbryo() {
            return new NewlineCell(this.Font);
        }
    }
} // namespace Brimerel.MethodEditor.DataProcessing.TypeSetter
