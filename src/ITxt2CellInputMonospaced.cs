using System.Text;
using Brimerel.MethodEditor.DataProcessing.TypeSetter;

namespace Brimerel.MethodEditor.DataProcessing
{
    /// <summary>
    /// The input of the monospaced Txt2Cell processor, handed in by the caller; it also resolves
    /// the "resource::" images of the markup.
    /// </summary>
    public interface ITxt2CellInputMonospaced : IResourceResolver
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
        /// The width of a line in characters, at least 30.
        /// </summary>
        int LineWidth { get; }

        /// <summary>
        /// The number of lines on a page, at least 1.
        /// </summary>
        int PageLines { get; }
    }
}
