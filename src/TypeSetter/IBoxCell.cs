using Brimerel.Framework.DataProcessing.DataTypes;

namespace Brimerel.MethodEditor.DataProcessing.TypeSetter
{
    /// <summary>
    /// A cell that surrounds an inner cell with margins and a frame.
    /// </summary>
    public interface IBoxCell : ICell
    {
        /// <summary>
        /// The alignment of the content within the box.
        /// </summary>
        Alignment Alignment { get; set; }

        /// <summary>
        /// Specifies whether the box is laid out within a line rather than as a block.
        /// </summary>
        bool Inline { get; set; }

        /// <summary>
        /// The frame: its place and the width of its edges.
        /// </summary>
        IFrame Frame { get; set; }

        /// <summary>
        /// The margin outside the frame.
        /// </summary>
        IExtents OuterMargin { get; set; }

        /// <summary>
        /// The margin between the frame and the content.
        /// </summary>
        IExtents InnerMargin { get; set; }

        /// <summary>
        /// The first cell of the content.
        /// </summary>
        ICell InnerCell { get; set; }
    }
}
