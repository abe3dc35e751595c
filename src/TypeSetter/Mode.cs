namespace Brimerel.MethodEditor.DataProcessing.TypeSetter
{
    /// <summary>
    /// The rendering mode of the fonts; images are loaded as GDI images in Gdi mode and as WPF
    /// images otherwise.
    /// </summary>
    public enum Mode
    {
        Paragraph,
        Unicode,
        Gdi,
    }
}
