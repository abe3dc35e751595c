namespace Brimerel.MethodEditor.DataProcessing.TypeSetter
{
    /// <summary>
    /// Ends a line.
    /// </summary>
    public interface INewlineCell : ICell
    {
        /// <summary>
        /// The distance to the next line, used when <see cref="DistanceFactor"/> is 0.
        /// </summary>
        double DistanceToNextLine { get; set; }

        /// <summary>
        /// The distance to the next line as a factor of the line's height.
        /// </summary>
        double DistanceFactor { get; set; }

        /// <summary>
        /// The insertion of the next line.
        /// </summary>
        double Insertion { get; set; }
    }
}
