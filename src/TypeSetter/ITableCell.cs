using System;
using System.Collections.Generic;

namespace Brimerel.MethodEditor.DataProcessing.TypeSetter
{
    /// <summary>
    /// A table of rows of box cells.
    /// </summary>
    public interface ITableCell : ICell
    {
        /// <summary>
        /// Specifies whether a cell may be split at a page break.
        /// </summary>
        bool AllowCellBreakOnPageBreak { get; set; }

        /// <summary>
        /// Specifies whether the frames of adjacent cells lie on top of each other.
        /// </summary>
        bool CellFramesOverlap { get; set; }

        /// <summary>
        /// The rows, each a list of one box cell a column.
        /// </summary>
        IList<IList<IBoxCell>> Rows { get; }

        /// <summary>
        /// The preferred width of the table's content, or null.
        /// </summary>
        double? PreferredWidth { get; set; }

        /// <summary>
        /// Temporary data of the layouter.
        /// </summary>
        ICloneable TableLayoutSpecific { get; set; }
    }
}
