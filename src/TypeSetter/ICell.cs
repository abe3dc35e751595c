namespace Brimerel.MethodEditor.DataProcessing.TypeSetter
{
    /// <summary>
    /// A cell of a laid-out line: its font, its place and its content, linked to the next cell.
    /// </summary>
    public interface ICell
    {
        /// <summary>
        /// Gets or sets the font within the cell.
        /// </summary>
        IFontInfo Font { get; set; }

        /// <summary>
        /// Gets or sets the outer limits of the cell.
        /// </summary>
        IRectangle Place { get; set; }

        /// <summary>
        /// Gets or sets the base line of the cell.
        /// </summary>
        double Baseline { get; set; }

        /// <summary>
        /// Gets or sets the cell's content.
        /// </summary>
        object Content { get; set; }

        /// <summary>
        /// Gets a value indicating whether the cell has no content.
        /// </summary>
        bool IsEmpty { get; }

        /// <summary>
        /// Gets or sets the next cell, or null if this is the last cell in the line.
        /// </summary>
        ICell Next { get; set; }

        /// <summary>
        /// Temporary data of the layouter.
        /// </summary>
        double LayoutSpecific1 { get; set; }

        /// <summary>
        /// Temporary data of the layouter.
        /// </summary>
        double LayoutSpecific2 { get; set; }

        /// <summary>
        /// Copies the format and the content of another cell, and clones the cells after it.
        /// </summary>
        void CopyFrom(ICell reference);
    }
}
