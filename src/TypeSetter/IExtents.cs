namespace Brimerel.MethodEditor.DataProcessing.TypeSetter
{
    /// <summary>
    /// The widths of the four sides of a margin or a frame.
    /// </summary>
    public interface IExtents
    {
        /// <summary>
        /// True if all four sides are zero.
        /// </summary>
        bool Invisible { get; }

        /// <summary>
        /// Gets the common value of the four sides, or -1 if they differ; setting it sets all four.
        /// </summary>
        double All { get; set; }

        /// <summary>
        /// Gets or sets the top side.
        /// </summary>
        double TopExtent { get; set; }

        /// <summary>
        /// Gets or sets the bottom side.
        /// </summary>
        double BottomExtent { get; set; }

        /// <summary>
        /// Gets or sets the left side.
        /// </summary>
        double LeftExtent { get; set; }

        /// <summary>
        /// Gets or sets the right side.
        /// </summary>
        double RightExtent { get; set; }

        /// <summary>
        /// Gets the sum of the left and right sides.
        /// </summary>
        double HorizontalExtents { get; }

        /// <summary>
        /// Gets the sum of the top and bottom sides.
        /// </summary>
        double VerticalExtents { get; }
    }
}
