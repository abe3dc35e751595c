namespace Brimerel.MethodEditor.DataProcessing.TypeSetter
{
    /// <summary>
    /// A run of text in one font.
    /// </summary>
    public interface ITextCell : ICell
    {
        /// <summary>
        /// Gets or sets the text.
        /// </summary>
        string Text { get; set; }

        /// <summary>
        /// True when the text is null, empty or spaces only.
        /// </summary>
        bool IsBlank { get; }
    }
}
