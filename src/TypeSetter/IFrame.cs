using Brimerel.MethodEditor.DataProcessing.TypeSetter;

namespace Brimerel.Framework.DataProcessing.DataTypes
{
    /// <summary>
    /// A rectangle together with the widths of its four edges.
    /// </summary>
    public interface IFrame : IRectangle, IExtents
    {
    }
}
