namespace Brimerel.MethodEditor.DataProcessing.TypeSetter
{
    /// <summary>
    /// Resolves the resources that the markup names with "resource::", such as images.
    /// </summary>
    public interface IResourceResolver
    {
        /// <summary>
        /// Returns the resource of the given name and type, or null if there is none.
        /// </summary>
        T GetResource<T>(string name) where T : class;
    }
}
