using System.Text;
using Brimerel.MethodEditor.DataProcessing.TypeSetter;

namespace Brimerel.MethodEditor.DataProcessing
{
    /// <summary>
    /// The input of the proportional Txt2Cell processor, handed in by the caller; it also resolves
    /// the "resource::" images of the markup.
    /// </summary>
    public interface ITxt2CellInputProportional : IResourceResolver
    {
        /// <summary>
        /// The markup, or null to read it from <see cref="FileName"/>.
        /// </summary>
        string Content { get; }

        /// <summary>
        /// The markup file, read when <see cref="Content"/> is null.
        /// </summary>
        string FileName { get; }

        /// <summary>
        /// The encoding of the markup file.
        /// </summary>
        Encoding FileEncoding { get; }

        /// <summary>
        /// The width of a line in points.
        /// </summary>
        double LineWidth { get; }

        /// <summary>
        /// The height of a page in points.
        /// </summary>
        double PageHeight { get; }

        /// <summary>
        /// The name of an installed font family.
        /// </summary>
        string FontName { get; }

        /// <summary>
        /// The font size in points, smaller than <see cref="LineWidth"/>.
        /// </summary>
        double FontSize { get; }
    }
}
