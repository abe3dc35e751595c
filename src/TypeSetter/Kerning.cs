namespace Brimerel.MethodEditor.DataProcessing.TypeSetter
{
    /// <summary>
    /// Whether a font kerns character pairs.
    /// </summary>
    public enum Kerning
    {
        None,
        Automatic,
    }
}
