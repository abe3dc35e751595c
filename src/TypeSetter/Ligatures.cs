namespace Brimerel.MethodEditor.DataProcessing.TypeSetter
{
    /// <summary>
    /// Whether a font joins characters into ligatures.
    /// </summary>
    public enum Ligatures
    {
        None,
        Automatic,
    }
}
