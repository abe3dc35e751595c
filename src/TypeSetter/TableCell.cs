/*
 * Table cell in the cell tree. It holds rows of box cells, per-column format cells and table-level
 * format flags. SetFrom and RemoveFrom split a table at a row index: one keeps the tail and the
 * other keeps the head. CopyFormatFrom clones column formats and TableLayoutSpecific, while
 * CopyFrom clones every cell of every row. Content accepts only null. Reduce tidies each cell
 * before the base reduction runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace Brimerel.MethodEditor.DataProcessing.TypeSetter
{
	internal class TableCell:Cell, ITableCell
	{
		//
		// Construction
		//

		internal TableCell(IFontInfo font) : base(font)
		{
			// Only this constructor assigns Columns; the formatSource constructor does not, which
			// is why CopyFormatFrom(ICell) checks Columns for null.
			Columns = new List<BoxCell>(); //IList<BoxCell>

			AllowCellBreakOnPageBreak = false;
			CellFramesOverlap         = false;

			PreferredWidth = null;
		}
		

		internal TableCell(ICell formatSource) : base(formatSource)
		{
		}


		//
		// Overrides
		//

		public	bool AllowCellBreakOnPageBreak { get; set; }

		public	bool CellFramesOverlap { get; set; }

		List<IList<IBoxCell>> m_rows = new List<IList<IBoxCell>>(); //IList<IList<IBoxCell>>

		public	IList<IList<IBoxCell>> Rows
		{
			get
			{
				return m_rows;
			}
		}

		/// <summary>
		/// Keeps rows from startingRowIndex onward: with 5 rows and index 2, rows 2, 3 and 4
		/// remain. For a TableCell source, GetRange makes a new list that shares the same row
		/// objects.
		/// </summary>
		internal void SetFrom(ITableCell table, int startingRowIndex)
		{
			var tableImpl = table as TableCell;

			if (tableImpl != null)
			{
				m_rows = tableImpl.m_rows.GetRange(startingRowIndex, tableImpl.m_rows.Count - startingRowIndex);
			}
			else
			{
				// For other ITableCell implementations the rows before startingRowIndex are
				// dropped, so the rows from the index on are kept, as above.
				var list = table.Rows.ToList();
				list.RemoveRange(0, startingRowIndex);

				m_rows = list;
			}
		}


		/// <summary>
		/// Keeps rows 0 to startingRowIndex minus 1. With 5 rows and index 2, rows 0 and 1 remain;
		/// an index equal to Count removes nothing.
		/// </summary>
		internal void RemoveFrom(int startingRowIndex)
		{
			m_rows.RemoveRange(startingRowIndex, m_rows.Count - startingRowIndex);
		}


		protected internal IList<BoxCell> Columns { get; private set; }

		public double? PreferredWidth { get; set; }

		/// <summary>
		/// Columns are appended, and only when the reference is a TableCell, so callers empty the
		/// list first. TableLayoutSpecific is cloned so the two tables do not share it.
		/// </summary>
		public void CopyFormatFrom(ITableCell reference)
		{
			//ITableCell

			AllowCellBreakOnPageBreak = reference.AllowCellBreakOnPageBreak;
			CellFramesOverlap         = reference.CellFramesOverlap;

			PreferredWidth = reference.PreferredWidth;

			var tableCell = reference as TableCell;

			if (tableCell != null)
			{
				foreach (var column in tableCell.Columns)
				{
					Columns.Add(column == null ? null : (BoxCell)column.Clone());
				}
			}


			if (reference.TableLayoutSpecific == null)
			{
				TableLayoutSpecific = null;
			}
			else
			{
				TableLayoutSpecific = (ICloneable)reference.TableLayoutSpecific.Clone();
			}

			//ICell
			base.CopyFormatFrom(reference);
		}


		public ICloneable TableLayoutSpecific { get; set; }


		/// <summary>
		/// A table reference gets the full table format copy after Columns is emptied. Any other
		/// cell resets Columns to an empty list and copies only the base format.
		/// </summary>
		public override void CopyFormatFrom(ICell reference)
		{
			var table = reference as ITableCell;

			if (table != null)
			{
				if (Columns == null)
				{
					Columns = new List<BoxCell>();
				}
				else
				{
					Columns.Clear();
				}

				CopyFormatFrom(table);
			}
			else
			{
				Columns = new List<BoxCell>();
				base.CopyFormatFrom(reference);
			}
		}


		/// <summary>
		/// Rows are cleared first, so a null reference leaves no rows. Each non-null cell is cloned
		/// through ICloneable, and null slots stay null.
		/// </summary>
		public void CopyFrom(ITableCell reference)
		{
			Rows.Clear();

			if (reference != null)
			{
				foreach (IList<IBoxCell> row in reference.Rows)
				{
					var thisRows = new List<IBoxCell>();

					foreach (IBoxCell cell in row)
					{
						thisRows.Add(cell == null ? null : (IBoxCell)((ICloneable)cell).Clone());
					}

					Rows.Add(thisRows);
				}
			}

			base.CopyFrom(reference);
		}


		public override void CopyFrom(ICell reference)
		{
			CopyFrom((ITableCell)reference);
		}


		public override ICell CreateEmbryo()
		{
			return new TableCell(Font);
		}


		/// <summary>
		/// Table content goes through Rows, SetFrom and CopyFrom, so setting anything but null here
		/// throws.
		/// </summary>
		public override Object Content
		{
			get
			{
				return base.Content;
			}
			set
			{
				if (value == null)
				{
					base.Content = null;
					return;
				}
				throw new ArgumentException("The content of a table must be set by separate methods.");
			}
		}


		public override bool IsEmpty
		{
			get
			{
				return Rows.Count == 0;
			}
		}


		protected internal override void Reduce()
		{
			foreach (List<IBoxCell> row in Rows)
			{
				for (int i=0; i<row.Count; ++i)
				{
					IBoxCell cell = row[i];

					// A copied row may hold null cells; they have nothing to reduce.
					if (cell == null)
					{
						continue;
					}

					// Any other IBoxCell implementation is handled by the else branch.
					var boxCell = cell as BoxCell;

					if (boxCell != null)
					{
						//"Checking" and processing contents is a waste of time in case of empty cells to the right.
						if (boxCell.WidthSpecifier != WidthSpecifier.ColumnContinuation)
						{
							boxCell.Reduce();
						}
					}
					else
					{
						ICell children;

						// For other cell types, only the first inner cell that is a Cell is
						// reduced, then the loop stops.
						for (children = cell.InnerCell; children != null; children = children.Next)
						{
							if (children is Cell)
							{
								((Cell)children).Reduce();
								break;
							}
						}
					}

					// Leading newline cells are skipped by moving InnerCell past them, so each
					// cell's content starts at its first non-newline cell.
					while (cell.InnerCell is INewlineCell)
					{
						cell.InnerCell = cell.InnerCell.Next;
					}
				}
			}


			// The base reduction runs last, after every row cell has been tidied.
			base.Reduce();
		}
	}
}
