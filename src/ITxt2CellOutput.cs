using System.Collections.Generic;
using Brimerel.MethodEditor.DataProcessing.TypeSetter;

namespace Brimerel.MethodEditor.DataProcessing
{
    /// <summary>
    /// The output of the Txt2Cell processors.
    /// </summary>
    public interface ITxt2CellOutput
    {
        /// <summary>
        /// One laid-out box cell a page.
        /// </summary>
        IList<ICell> Pages { get; }
    }
}
