namespace Brimerel.MethodEditor.DataProcessing.TypeSetter
{
    /// <summary>
    /// A font and its metrics, all in points.
    /// </summary>
    public interface IFontInfo
    {
        /// <summary>
        /// The name of the font family.
        /// </summary>
        string FaceName { get; }

        /// <summary>
        /// The size in points.
        /// </summary>
        double SizeInPoints { get; }

        /// <summary>
        /// True if the font is bold.
        /// </summary>
        bool Bold { get; }

        /// <summary>
        /// True if the font is italic.
        /// </summary>
        bool Italic { get; }

        /// <summary>
        /// True if the font is underlined.
        /// </summary>
        bool Underline { get; }

        /// <summary>
        /// The mode the font was made for.
        /// </summary>
        Mode CurrentMode { get; }

        /// <summary>
        /// The distance from one line to the next.
        /// </summary>
        double LineHeight { get; }

        /// <summary>
        /// The distance from the top of a line to its base line.
        /// </summary>
        double Baseline { get; }

        /// <summary>
        /// The width of an em dash.
        /// </summary>
        double Emdash { get; }

        /// <summary>
        /// Measures the text from <paramref name="start"/>: <paramref name="width"/> is its width and
        /// <paramref name="widthWithoutTrailingSpaces"/> the width without its trailing spaces.
        /// </summary>
        void Measure(string text, int start, out double width, out double widthWithoutTrailingSpaces);

        /// <summary>
        /// Returns how many characters of the text from <paramref name="start"/> fit in
        /// <paramref name="availableWidth"/>; <paramref name="width"/> is their width and
        /// <paramref name="widthWithoutTrailingSpaces"/> the width without their trailing spaces.
        /// </summary>
        int GetMaxChars(string text, int start, out double width, out double widthWithoutTrailingSpaces, double availableWidth);
    }
}
