namespace Brimerel.MethodEditor.DataProcessing.TypeSetter
{
    /// <summary>
    /// A rectangle; coordinates grow to the right and to the bottom.
    /// </summary>
    public interface IRectangle
    {
        /// <summary>
        /// Gets or sets the left position.
        /// </summary>
        double Left { get; set; }

        /// <summary>
        /// Gets or sets the right position.
        /// </summary>
        double Right { get; set; }

        /// <summary>
        /// Gets or sets the top position.
        /// </summary>
        double Top { get; set; }

        /// <summary>
        /// Gets or sets the bottom position.
        /// </summary>
        double Bottom { get; set; }

        /// <summary>
        /// Gets or sets the width; setting it moves the right position.
        /// </summary>
        double Width { get; set; }

        /// <summary>
        /// Gets or sets the height; setting it moves the bottom position.
        /// </summary>
        double Height { get; set; }

        /// <summary>
        /// True if the width and the height are zero.
        /// </summary>
        bool Void { get; }

        /// <summary>
        /// Moves the rectangle by the given offsets.
        /// </summary>
        void Relocate(double toRight, double down);

        /// <summary>
        /// Grows the rectangle by the given half sizes on each side.
        /// </summary>
        void Extend(double halfWidth, double halfHeight);
    }
}
