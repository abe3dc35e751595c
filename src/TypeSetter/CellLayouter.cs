/*
 * Lays out a tree of cells (text, newlines, images, boxes and tables linked through Next) into one
 * or more pages. It works in two passes. PrepareLayoutWidth first records each cell's narrowest
 * and widest width in LayoutSpecific1 and LayoutSpecific2, building column descriptors for tables
 * on the way. LayoutController.Run then calls LayoutCell, which places text in lines through
 * LayoutRun and EndRun and stacks table rows through LayoutRow. When content runs past the page
 * height, a PageOverfillException carries the controller's stack of open containers, and Run cuts
 * the page box there and lays out the rest as a new page.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brimerel.MethodEditor.DataProcessing.TypeSetter
{
  /// <summary>
  /// Layouts the cells.
  /// </summary>
  public abstract class CellLayouter
  {
    /// <summary>
    /// The epsilon used to compare and excess
    /// </summary>
    protected const double Epsilon = 0.03d;
    /// <summary>
    /// Static, so it is shared by every layouter. When true, Layout prints the cell tree to the
    /// console after the width pass and again for each page.
    /// </summary>
    public static bool EnabledDumpDuringProcessing = false;

    /// <summary>
    /// Per-instance cache of character break information, filled lazily by GetCharInfo.
    /// </summary>
    private Dictionary<char, RichChar> m_charInfo = new Dictionary<char, RichChar>();

    /// <summary>
    /// Initializes a new instance of the <see cref="CellLayouter"/> class.
    /// </summary>
    /// <param name="pageWidth">Width of the page.</param>
    /// <param name="pageHeight">Height of the page.</param>
    internal CellLayouter(double pageWidth, double pageHeight)
    {
      PageWidth = pageWidth;
      PageHeight = pageHeight;
    }

    /// <summary>
    /// Gets the width of the page.
    /// </summary>
    /// <value>The width of the page.</value>
    public double PageWidth { get; private set; }
    /// <summary>
    /// Gets the height of the page.
    /// </summary>
    /// <value>The height of the page.</value>
    public double PageHeight { get; private set; }

    /// <summary>
    /// Gets the character information.
    /// </summary>
    /// <param name="c">The c.</param>
    /// <returns></returns>
    protected internal RichChar GetCharInfo(char c)
    {
      RichChar result;
      // A character seen for the first time gets a new RichChar that is stored, so later calls for
      // the same character return that same instance.
      if (!m_charInfo.TryGetValue(c, out result))
      {
        result = new RichChar(c);
        m_charInfo[c] = result;
      }
      return result;
    }

    /// <summary>
    /// Does the actual layouting.
    /// </summary>
    /// <param name="startingCell">The starting cell.</param>
    /// <returns></returns>
    public IList<ICell> Layout(ICell startingCell)
    {
      // A null start produces an empty page list without creating a controller.
      if (startingCell == null)
        return new List<ICell>();

      // The width pass must run first: LayoutCell reads LayoutSpecific2 as a cell's natural width,
      // and tables need the ColumnWidth array stored in TableLayoutSpecific. The minimum is the
      // widest piece that cannot be narrowed; the maximum is the widest line laid out without
      // wrapping.
      double minimumWidth = 0;
      double maximumWidth = 0;
      PrepareLayoutWidth(startingCell, ref minimumWidth, ref maximumWidth, 0);
      if (EnabledDumpDuringProcessing)
        Dump(0, startingCell);
      // Epsilon (0.03) allows small rounding excess. The exception data reports the minimum with
      // 1% added; for example, 500 is reported as 505.
      if (minimumWidth > PageWidth + Epsilon)
        throw new InvalidOperationException("Layout desired for an object that is too big for the current page width.") { Data = { { "MinimumWidth", minimumWidth * 1.01 } } };
      LayoutController controller = new LayoutController(startingCell, this);
      // Content is laid out at its natural width when that is narrower than the page. For example,
      // a maximum of 300 on a page 500 wide is laid out at 300, not stretched to 500.
      controller.Run(Math.Min(maximumWidth, PageWidth));
      if (EnabledDumpDuringProcessing)
        for (int i = 0; i < controller.Pages.Count; i++)
        {
          Console.WriteLine("Page " + (i + 1));
          Dump(0, controller.Pages[i]);
        }
      // Each entry is the top box of one page; every page after the first is a new box holding the
      // content that overflowed.
      return controller.Pages;
    }

    /// <summary>
    /// Distributes the vertical space between the members contained by the specified box.
    /// </summary>
    /// <param name="box">The box.</param>
    /// <param name="spareHeight">Height of the spare.</param>
    /// <returns></returns>
    protected virtual double DistributeVerticalSpace(IBoxCell box, double spareHeight)
    {
      // Returns how far to move content down inside spareHeight. Top gives 0, Bottom gives all of
      // it and Middle gives half; any other vertical alignment, Baseline included, gives 0.
      switch (box.Alignment & Alignment.VerticalMask)
      {
      case Alignment.Top: return 0;
      case Alignment.Bottom: return spareHeight;
      case Alignment.Middle: return spareHeight / 2;
      default: return 0;
      }
    }

    /// <summary>
    /// Lays out a single row.
    /// </summary>
    /// <param name="table">The table.</param>
    /// <param name="rowIndex">Index of the row.</param>
    /// <param name="yOffset">The y offset.</param>
    /// <param name="usedHeight">Height of the row.</param>
    /// <param name="controller">The controller.</param>
    /// <returns></returns>
    protected PageOverfillException LayoutRow(ITableCell table, int rowIndex, double yOffset, out double usedHeight, LayoutController controller)
    {
      PageOverfillException ex;
      // A cell marked ColumnContinuation adds its column width to the previous real cell in the
      // row and is emptied: no inner cell and a zero frame. For example, columns of 100 and 50
      // where the second is a continuation give the first cell 150. A continuation in the first
      // column has no cell before it, so it is kept as a normal cell.
      IList<IBoxCell> row = table.Rows[rowIndex];
      IList<IBoxCell> fullWidthRow = new List<IBoxCell>();
      // AbsoluteFixedWidth must already be set by DistributeTableColumns, which LayoutCell calls
      // before laying out any row.
      ColumnWidth[] columnwidths = (ColumnWidth[])table.TableLayoutSpecific;
      // adjust row to handle column continuations;
      for (int i = 0; i < row.Count; i++)
      {
        IBoxCell ibc = row[i];
        BoxCell bc = ibc as BoxCell;
        if (bc != null && bc.WidthSpecifier == WidthSpecifier.ColumnContinuation && fullWidthRow.Count > 0)
        {
          fullWidthRow[fullWidthRow.Count - 1].LayoutSpecific2 += columnwidths[i].AbsoluteFixedWidth;
          bc.InnerCell = null;
          bc.Frame = Frame.CreateFrom(0);
          continue;
        }
        fullWidthRow.Add(ibc);
        ibc.LayoutSpecific2 = columnwidths[i].AbsoluteFixedWidth;
      }
      // now have the fullWidthRow
      usedHeight = 0;
      double xOffset = 0;
      // Cells are placed left to right at the row's top. Each is given exactly its merged column
      // width, because LayoutCell uses the smaller of LayoutSpecific2 and cellWidth minus an
      // offset of 0. The row height is the tallest cell.
      foreach (IBoxCell cell in fullWidthRow)
      {
        if ((ex = LayoutCell(cell, xOffset, cell.LayoutSpecific2, 0, yOffset, controller)) != null)
          return ex;
        usedHeight = Math.Max(usedHeight, cell.Place.Height);
        xOffset += cell.Place.Width;
      }

      // SpareHeight is measured from the table's top (set by Enter for the table). Returning here
      // skips Advance, so the table's recorded row stays at the last row that fitted, which Run
      // uses to cut the table.
      if (usedHeight + yOffset > controller.SpareHeight + Epsilon)
      {
        return new PageOverfillException(controller.Stack, usedHeight);
      }

      // expand the row height
      foreach (IBoxCell cell in fullWidthRow)
      {
        // Every cell is stretched to the row height and its frame grows by the same amount. Its
        // content moves down according to its vertical alignment. For example, a row 40 high and a
        // Middle cell 30 high give a shift of 5 and a growth of 10.
        double heightDelta = usedHeight - cell.Place.Height;
        double distributionOffset = DistributeVerticalSpace(cell, heightDelta);
        // Shifts no larger than Epsilon are not applied. The moved children are only the direct
        // chain under the cell.
        if (distributionOffset > Epsilon)
        {
          // expand all the sub-elements;
          for (ICell child = cell.InnerCell; child != null; child = child.Next)
          {
            child.Place.Relocate(0, distributionOffset);
          }
        }
        cell.Place.Height += heightDelta;
        cell.Frame.Height += heightDelta;
      }
      // Marks this row as the last one completed, for page splitting.
      controller.Advance(rowIndex);
      return null;
    }

    /// <summary>
    /// Distributes the table columns.
    /// </summary>
    /// <param name="table">The table.</param>
    /// <param name="cellWidth">Width of the cell.</param>
    private void DistributeTableColumns(ITableCell table, double cellWidth)
    {
      // Columns with a WidthFactor of 0 are fixed and take their maximum width. What remains of
      // cellWidth is shared among the flexible columns in proportion to their factor, visiting the
      // smallest factor first.
      ColumnWidth[] columns = (ColumnWidth[])table.TableLayoutSpecific;
      double spare = cellWidth;
      // first, take away all the fixed values
      foreach (ColumnWidth column in columns.Where(n => n.WidthFactor == 0))
      {
        column.AbsoluteFixedWidth = column.MaximumFixedWidth;
        spare -= column.MaximumFixedWidth;
      }
      // now process the flexible stuff
      IEnumerable<ColumnWidth> flexibleColumns = columns.Where(n => n.WidthFactor > 0).OrderBy(n => n.WidthFactor);
      // The flexible query is re-evaluated on each loop; this is harmless because the factors are
      // not changed here.
      double factorSum = 0;
      foreach (ColumnWidth column in flexibleColumns)
      {
        factorSum += column.WidthFactor;
      }
      double widthAvailable = 0;
      foreach (ColumnWidth column in flexibleColumns)
      {
        // A column that would fall below its minimum takes the minimum, and the shortfall
        // (negative widthAvailable) is taken from the next column. For example, with spare 300,
        // factors 1 and 2, and a minimum of 150 on the first: the first gets 150 and carries -50,
        // and the second gets 200 - 50 = 150.
        double candidateWidth = column.WidthFactor / factorSum * spare;
        candidateWidth += widthAvailable;
        if (candidateWidth < column.MinimumFixedWidth)
        {
          widthAvailable = candidateWidth - column.MinimumFixedWidth;
          column.AbsoluteFixedWidth = column.MinimumFixedWidth;
        }
        else
        {
          widthAvailable = 0;
          column.AbsoluteFixedWidth = candidateWidth;
        }
      }
      // now redistribute, to recuperate rounding and minimum space issues
      foreach (ColumnWidth column in flexibleColumns)
      {
        if (widthAvailable <= 0)
          break;
        double widthAvailableOnThisColumn = column.AbsoluteFixedWidth - column.MinimumFixedWidth;
        if (widthAvailableOnThisColumn > 0)
        {
          widthAvailableOnThisColumn = Math.Min(widthAvailableOnThisColumn, widthAvailable);
          widthAvailable -= widthAvailableOnThisColumn;
          column.AbsoluteFixedWidth = column.MinimumFixedWidth;
        }
      }
      foreach (ColumnWidth column in columns.Where(n => n.WidthFactor == 0))
      {
        column.AbsoluteFixedWidth = column.MaximumFixedWidth;
      }
    }

    /// <summary>
    /// Gets the height of the font.
    /// </summary>
    /// <param name="font">The font.</param>
    /// <returns></returns>
    protected virtual double GetFontHeight(IFontInfo font)
    {
      // Used as the height of every text cell and as the lowest height of a line ended by a
      // newline.
      return font.LineHeight;
    }
    /// <summary>
    /// Lays out the cell.
    /// </summary>
    /// <param name="cell">The cell to be laid out.</param>
    /// <param name="baseOffset">The main offset on the left edge from the perspective of the layouted cell, which is the left-over offset of the cell that contained the currently layouted cell.</param>
    /// <param name="cellWidth">Width of the cell.</param>
    /// <param name="offset">The assigned offset from the left of the current cell.</param>
    /// <param name="yOffset">The assigned offset from the top of the current cell.</param>
    /// <param name="controller">The controller.</param>
    /// <returns></returns>
    /// <exception cref="System.InvalidOperationException">Internal error during render operation.</exception>
    protected PageOverfillException LayoutCell(ICell cell, double baseOffset, double cellWidth, double offset, double yOffset, LayoutController controller)
    {
      // Position is set before the kind of cell is checked, so Enter can use Place.Top.
      // Coordinates are relative to the containing box or table, whose own left edge is not added.
      cell.Place.Left = offset + baseOffset;
      cell.Place.Top = yOffset;
      // Newlines take no space; LayoutRun handles their line height.
      if (cell is INewlineCell)
      {
        cell.Place.Width = 0;
        cell.Place.Height = 0;
        return null;
      }
      // Images keep the size already stored in Place; the width pass read their width from it too.
      if (cell is IImageCell)
      {
        return null;
      }
      // Text takes its measured width and is never wrapped here. LayoutRun detects when it is too
      // wide and splits it through SplitCell.
      if (cell is ITextCell)
      {
        cell.Place.Width = cell.LayoutSpecific2;
        cell.Place.Height = GetFontHeight(cell.Font);
        return null;
      }
      IBoxCell box = cell as IBoxCell;
      if (box != null)
      {
        // The left and top insets are the sums of outer margin, frame and inner margin. They
        // become the starting x of the inner run (passed as baseOffset) and its starting y.
        double rightOffset = box.OuterMargin.LeftExtent + box.Frame.LeftExtent + box.InnerMargin.LeftExtent;
        double bottomOffset = box.OuterMargin.TopExtent + box.Frame.TopExtent + box.InnerMargin.TopExtent;
        // A box is its natural width unless less room is left in the line.
        double widthToWorkWith = Math.Min(box.LayoutSpecific2, cellWidth - offset);
        box.Place.Width = widthToWorkWith;
        box.Frame.Left = box.Place.Left + box.OuterMargin.LeftExtent;
        box.Frame.Top = box.Place.Top + box.OuterMargin.TopExtent;
        box.Frame.Width = box.Place.Width - box.OuterMargin.HorizontalExtents;

        double totalXExtent = box.OuterMargin.HorizontalExtents + box.Frame.HorizontalExtents + box.InnerMargin.HorizontalExtents;
        // Enter and Leave must stay paired: finally restores the controller's stack and
        // SpareHeight even when an overfill is returned or an exception is thrown.
        try
        {
          controller.Enter(box);
          PageOverfillException ex;
          if ((ex = LayoutRun(box, box.InnerCell, box.InnerCell, rightOffset, widthToWorkWith - totalXExtent, 0, ref bottomOffset, controller)) != null)
            return ex;
        }
        finally
        {
          controller.Leave();
        }
        // After LayoutRun, bottomOffset is the y below the last line, so the bottom insets are
        // added to get the full height.
        box.Place.Height = bottomOffset + box.OuterMargin.BottomExtent + box.Frame.BottomExtent + box.InnerMargin.BottomExtent;
        box.Frame.Height = box.Place.Height - box.OuterMargin.VerticalExtents;
        return null;
      }
      ITableCell table = cell as ITableCell;
      if (table == null)
      {
        cell.Place.Width = 0;
        cell.Place.Height = 0;
        return null;
      }
      // Columns are distributed for the width the table actually gets before any row is laid out,
      // because LayoutRow reads AbsoluteFixedWidth.
      double widthForTable = Math.Min(cell.LayoutSpecific2, cellWidth - offset);
      DistributeTableColumns(table, widthForTable);

      try
      {
        controller.Enter(table);


        table.Place.Width = widthForTable;
        double yPos = 0;
        for (int i = 0; i < table.Rows.Count; i++)
        {
          double rowHeight;
          PageOverfillException ex;
          if ((ex = LayoutRow(table, i, yPos, out rowHeight, controller)) != null)
            return ex;
          yPos += rowHeight;
          // Height is updated after each row so that, if a later row overfills, the table already
          // reports the height of the rows that fitted. A table with no rows leaves its height as
          // it was.
          cell.Place.Height = yPos;
        }
      }
      finally
      {
        controller.Leave();
      }
      return null;
    }

    /// <summary>
    /// Distributes the horizontal space between the members contained by the specified box.
    /// </summary>
    /// <param name="box">The box.</param>
    /// <param name="spareWidth">Width of the spare.</param>
    /// <returns></returns>
    protected virtual double DistributeHorizontalSpace(IBoxCell box, double spareWidth)
    {
      // Returns the x shift for a finished line: Left gives 0, Right gives all the spare width and
      // Center gives half; other alignments give 0.
      switch (box.Alignment & Alignment.HorizontalMask)
      {
      case Alignment.Left: return 0;
      case Alignment.Right: return spareWidth;
      case Alignment.Center: return spareWidth / 2;
      default: return 0;
      }
    }

    /// <summary>
    /// Ends the run.
    /// </summary>
    /// <param name="box">The box.</param>
    /// <param name="runStart">The run start.</param>
    /// <param name="after">The after.</param>
    /// <param name="runHeight">Height of the run.</param>
    /// <param name="spareWidth">Width of the spare.</param>
    /// <exception cref="System.InvalidOperationException">empty run</exception>
    private void EndRun(IBoxCell box, ICell runStart, ICell after, double runHeight, double spareWidth)
    {
      // A run must hold at least one cell. LayoutRun only calls this after placing something or
      // after a newline.
      if (after == runStart)
        throw new InvalidOperationException("empty run");

      ICell runIterator;
      // For right and center alignment, trailing spaces would push the visible text off the edge.
      // So the run's last text cell loses them, and the width saved is added to the spare. For
      // example, a cell 60 wide that measures 55 without its spaces adds 5.
      if ((box.Alignment & Alignment.HorizontalMask) == Alignment.Right ||
        (box.Alignment & Alignment.HorizontalMask) == Alignment.Center)
      {
        // Walks to the last cell before after, which is the end of the chain when after is null.
        for (runIterator = runStart; runIterator.Next != null && runIterator.Next != after; runIterator = runIterator.Next)
        {
          // nur durchlaufen
        }
        ITextCell text = runIterator as ITextCell;
        if (text != null)
        {
          double oldWidth = runIterator.LayoutSpecific2;
          if (!string.IsNullOrEmpty(text.Text) && text.Text[text.Text.Length - 1] == ' ')
          {
            TextCell.RemoveTrailingSpaces(text);
            ContentWidth(text, out double textWidth, out double minimum);
            text.LayoutSpecific2 = textWidth;
            text.Place.Width -= oldWidth - textWidth;
            spareWidth += oldWidth - textWidth;
          }
        }
      }

      // Every cell of the run gets the same horizontal shift.
      double offset = DistributeHorizontalSpace(box, spareWidth);
      double maxBaseLine = 0;
      // With Baseline alignment, text cells are lined up on the largest baseline in the run.
      if ((box.Alignment & Alignment.VerticalMask) == Alignment.Baseline)
      {
        for (runIterator = runStart; runIterator != null && runIterator != after; runIterator = runIterator.Next)
        {
          if (runIterator is ITextCell)
            maxBaseLine = Math.Max(maxBaseLine, runIterator.Baseline);
        }
      }
      // Each cell is moved by the shared x shift and, for baseline text, down by the gap to the
      // largest baseline.
      for (runIterator = runStart; runIterator != null && runIterator != after; runIterator = runIterator.Next)
      {
        double ty = 0;
        if ((box.Alignment & Alignment.VerticalMask) == Alignment.Baseline && runIterator is ITextCell)
        {
          ty = maxBaseLine - runIterator.Baseline;
          // The downward shift is capped so a cell never extends below the run's height.
          ty = Math.Min(ty, runHeight - runIterator.Place.Height);
        }
        runIterator.Place.Relocate(offset, ty);
      }
    }

    /// <summary>
    /// Finds the text split.
    /// </summary>
    /// <param name="text">The text.</param>
    /// <param name="latest">The latest.</param>
    /// <returns></returns>
    protected int FindTextSplit(ITextCell text, int latest)
    {
      // Picks the best break position before latest, which is the count of characters that fit.
      // Each character offers a break before and after itself, and the break weight is multiplied
      // by the position, so later breaks score higher. Only a strictly higher score replaces the
      // current choice. For example, with weight 2 after index 3 (2*4=8) and weight 1 after index
      // 7 (1*8=8), the result stays 4.
      string s = text.Text;
      int result = 0;
      int weight = 0;
      // A result of 0 means no break was found, which also happens when no character has a
      // positive weight.
      if (latest == 0)
        return 0;
      for (int i = 0; i < latest; i++)
      {
        if (i >= s.Length)
          break;
        RichChar rc = GetCharInfo(s[i]);
        int w;
        w = rc.BreakWeightBefore * i;
        if (w > weight)
        {
          result = i;
          weight = w;
        }
        w = rc.BreakWeightAfter * (i + 1);
        if (w > weight)
        {
          result = i + 1;
          weight = w;
        }
      }
      // Breaking just before the first character that does not fit also leaves the first part
      // within the limit.
      if (latest < s.Length)
      {
        int w = GetCharInfo(s[latest]).BreakWeightBefore * latest;
        if (w > weight)
        {
          result = latest;
          weight = w;
        }
      }
      return result;
    }

    /// <summary>
    /// Inserts the text split.
    /// </summary>
    /// <param name="text">The text.</param>
    /// <param name="position">The position.</param>
    /// <exception cref="System.ArgumentOutOfRangeException">position, The value must point to an inner position of the string.</exception>
    protected void InsertTextSplit(ITextCell text, int position)
    {
      // Splits the text cell in place: the original keeps the text before position and a new
      // TextCell, built from it and linked right after it, gets the rest. For example, "ab cd"
      // split at 3 gives "ab" and "cd". Both parts are measured again.
      string s = text.Text;
      if (position >= s.Length || position <= 0)
        throw new ArgumentOutOfRangeException("position", "The value must point to an inner position of the string.");
      // Linking the new cell directly after the original keeps the chain order, so LayoutRun
      // reaches the remainder next.
      TextCell n = new TextCell(text);
      n.Next = text.Next;
      text.Next = n;
      string s1 = s.Substring(0, position);
      // Trailing spaces are removed from the first part so they do not count toward the line's
      // width.
      for (int i = s1.Length - 1; i >= 0; i--)
      {
        if (s1[i] != ' ')
          break;
        s1 = s1.Substring(0, i);
      }
      text.Text = s1;
      ContentWidth(text, out double width, out double mW);
      text.LayoutSpecific1 = mW;
      text.LayoutSpecific2 = width;
      s1 = s.Substring(position);
      // Leading spaces are removed from the remainder so the next line does not start with a gap.
      for (; s1.Length > 0; s1 = s1.Substring(1))
      {
        if (s1[0] != ' ')
          break;
      }
      n.Text = s1;
      ContentWidth(n, out width, out mW);
      n.LayoutSpecific1 = mW;
      n.LayoutSpecific2 = width;
    }

    /// <summary>
    /// Splits the cell.
    /// </summary>
    /// <param name="text">The text.</param>
    /// <param name="cellWidth">Width of the cell.</param>
    /// <param name="offset">The offset.</param>
    /// <returns></returns>
    protected virtual bool SplitCell(ITextCell text, double cellWidth, double offset)
    {
      // Returns true when the cell was shortened, or may be placed as is, so that it ends the
      // current line. Returns false when the whole cell should move to the next line instead.
      int maxChars = text.Font.GetMaxChars(text.Text, 0, out double w, out double mw, cellWidth - offset);
      if (maxChars == 0)
      {
        // If nothing fits and the line is empty, one character is forced onto it so layout makes
        // progress. If the line already has content, the cell moves down instead.
        if (offset < Epsilon)
        {
          if (text.Text.Length > 1)
            InsertTextSplit(text, 1);
          return true;
        }
        return false;
      }
      // A natural break point is used when one exists within the characters that fit.
      int split = FindTextSplit(text, maxChars);
      if (split > 0)
      {
        if (text.Text.Length > 1)
          InsertTextSplit(text, split);
        return true;
      }
      // With no natural break on an empty line, the text is cut hard after the characters that
      // fit.
      if (offset < Epsilon)
      {
        int p = Math.Max(1, maxChars);
        InsertTextSplit(text, p);
        return true;
      }
      return false;
    }

    /// <summary>
    /// Lays out a run of cells.
    /// </summary>
    /// <param name="box">The box.</param>
    /// <param name="runStart">The run start.</param>
    /// <param name="cell">The cell.</param>
    /// <param name="baseOffset">The base offset.</param>
    /// <param name="cellWidth">Width of the cell.</param>
    /// <param name="offset">The offset.</param>
    /// <param name="yOffset">The y offset.</param>
    /// <param name="controller">The controller.</param>
    /// <returns></returns>
    private PageOverfillException LayoutRun(IBoxCell box, ICell runStart,
      ICell cell, double baseOffset, double cellWidth, double offset, ref double yOffset, LayoutController controller)
    {
      // Fills lines from left to right. runStart is the first cell of the current line, offset is
      // the x reached in it and runHeight is the tallest cell so far. Every line is closed through
      // EndRun, and yOffset moves past it; the caller reads the final yOffset back as the content
      // height.
      double runHeight = 0;
      PageOverfillException ex;
      while (cell != null)
      {
        // A newline closes the line including itself. The next line starts below at runHeight
        // times DistanceFactor, or at a fixed DistanceToNextLine when the factor is not positive.
        // For example, a height of 12 with a factor of 1.5 moves down 18.
        if (cell is INewlineCell)
        {
          runHeight = Math.Max(GetFontHeight(cell.Font), runHeight);
          EndRun(box, runStart, cell.Next, runHeight, cellWidth - offset);
          INewlineCell nl = cell as INewlineCell;
          // Newlines are not passed to Advance, so the last placed element stays the cell before
          // the newline; Run keeps that newline on the page.
          if (nl.DistanceFactor > 0)
            yOffset += runHeight * nl.DistanceFactor;
          else
            yOffset += nl.DistanceToNextLine;
          runStart = cell.Next;
          cell = runStart;
          runHeight = 0;
          offset = 0;
          continue;
        }
        IBoxCell cbox = cell as IBoxCell;
        // A block (non-inline) box always starts on a line of its own, so any open line is closed
        // first.
        if (cbox != null && !cbox.Inline)
        {
          if (offset > 0)
          {
            EndRun(box, runStart, cell, runHeight, cellWidth - offset);
            yOffset += runHeight;
            runStart = cell;
            runHeight = 0;
            offset = 0;
          }
        }
        // The cell is laid out at the current position before it is checked for overflow.
        if ((ex = LayoutCell(cell, baseOffset, cellWidth, offset, yOffset, controller)) != null)
          return ex;
        // The overfill is returned before Advance, so the recorded last element is still the last
        // one that fitted.
        if (cell.Place.Height + yOffset > controller.SpareHeight + Epsilon)
        {
          return new PageOverfillException(controller.Stack, cell.Place.Height);
        }
        // The cell overflows the line. Text is split where possible: the first part is laid out
        // again and placed, and the remainder becomes the next cell. Otherwise the cell moves to a
        // new line and is laid out again on the next pass of the loop.
        if (cell.Place.Width + offset > cellWidth + Epsilon)
        {
          // too big; now see if we can split the string in the box
          if (cell is ITextCell)
          {
            if (SplitCell((ITextCell)cell, cellWidth, offset))
            {
              if ((ex = LayoutCell(cell, baseOffset, cellWidth, offset, yOffset, controller)) != null)
                return ex;
              controller.Advance(cell);
              offset += cell.Place.Width;
              runHeight = Math.Max(cell.Place.Height, runHeight);
              cell = cell.Next;
            }
            else
            {
              // On an empty line a cell that can be neither placed nor split cannot fit anywhere,
              // so layout stops with an exception.
              if (offset == 0)
                throw new InvalidOperationException("Internal error during render operation."); // nothing more to do
            }
          }
          else
          {
            if (offset == 0)
              throw new InvalidOperationException("Internal error during render operation."); // the elements should have fitted
          }
          // When a split happened, cell is now the remainder, which starts the next line.
          EndRun(box, runStart, cell, runHeight, cellWidth - offset);
          yOffset += runHeight;
          runStart = cell;
          runHeight = 0;
          offset = 0;
          continue;
        }
        // A cell counts as placed only once it stays on the current line, so the page is never
        // split after a cell that moves down.
        controller.Advance(cell);
        runHeight = Math.Max(runHeight, cell.Place.Height);
        offset += cell.Place.Width;
        // A block box also ends its own line, unless it is last or a newline follows, since that
        // newline closes the line itself.
        if (cbox != null && !cbox.Inline)
        {
          if (cell.Next != null && !(cell.Next is INewlineCell))
          {
            EndRun(box, runStart, cell.Next, runHeight, cellWidth - offset);
            yOffset += runHeight;
            runStart = cell.Next;
            runHeight = 0;
            offset = 0;
            // Leading spaces of the text after a block box are removed and the text measured
            // again, so the new line starts flush.
            if (cell.Next is ITextCell)
            {
              ITextCell t = cell.Next as ITextCell;
              if (t.Text != null && t.Text.Length > 0 && t.Text[0] == ' ')
              {
                TextCell.RemoveLeadingSpaces(t);
                ContentWidth(t, out double width, out double mW);
                t.LayoutSpecific1 = mW;
                t.LayoutSpecific2 = width;
              }
            }
          }
        }
        cell = cell.Next;
      }
      // Closes the last open line. runStart is null when the chain was empty or ended with a
      // newline, so EndRun never receives an empty run.
      if (runStart != null)
      {
        EndRun(box, runStart, null, runHeight, cellWidth - offset);
        yOffset += runHeight;
      }
      return null;
    }

    /// <summary>
    /// Contents the width.
    /// </summary>
    /// <param name="cell">The cell.</param>
    /// <param name="width">The width.</param>
    /// <param name="minimum">The minimum.</param>
    protected virtual void ContentWidth(ITextCell cell, out double width, out double minimum)
    {
      // Null text measures as zero.
      string text = cell.Text;
      if (text == null)
      {
        width = 0;
        minimum = 0;
        return;
      }
      // The minimum width is the font's em dash width, capped at the full width and zero for empty
      // text: the narrowest a text cell is assumed to shrink to by splitting.
      cell.Font.Measure(text, 0, out width, out double widthWithoutTrailingSpaces);
      minimum = Math.Min(text.Length > 0 ? cell.Font.Emdash : 0, width);
    }

    /// <summary>
    /// Creates the column descriptors.
    /// </summary>
    /// <param name="tableCell">The table cell.</param>
    /// <returns></returns>
    private ColumnWidth[] CreateColumnDescriptors(ITableCell tableCell)
    {
      // The first row fixes the column count. Callers must ensure at least one row exists.
      int cols = tableCell.Rows[0].Count;
      ColumnWidth[] result = new ColumnWidth[cols];
      for (int i = 0; i < cols; i++)
      {
        BoxCell defaultColumn = null;
        TableCell tbl = tableCell as TableCell;
        if (tbl != null)
        {
          defaultColumn = tbl.Columns[i];
        }
        // A TableCell's column definition is preferred; otherwise the first row's cell in that
        // column describes it.
        if (defaultColumn == null)
          defaultColumn = tableCell.Rows[0][i] as BoxCell;
        if (defaultColumn != null)
        {
          // A WidthSpecifier of Ignored makes the column flexible, with its Width as the share
          // factor. Any other specifier gives factor 0, which is fixed. A column without a BoxCell
          // gets factor 1.
          if (defaultColumn.WidthSpecifier == WidthSpecifier.Ignored)
          {
            result[i] = new ColumnWidth(i, defaultColumn.Width);
          }
          else
          {
            result[i] = new ColumnWidth(i, 0);
          }
        }
        else
        {
          result[i] = new ColumnWidth(i, 1);
        }
      }
      return result;
    }

    /// <summary>
    /// Determines the width of a table column.
    /// </summary>
    /// <param name="tableCell">The table cell.</param>
    /// <param name="maximum">The maximum.</param>
    /// <param name="minimum">The minimum.</param>
    private void DetermineTableColumnWidth(ITableCell tableCell, out double maximum, out double minimum)
    {
      // Computes min/max widths per column and for the whole table, storing the descriptors in
      // TableLayoutSpecific for later distribution.
      maximum = 0;
      minimum = 0;
      // With no rows, an array with no populated descriptors is stored and both widths stay 0.
      if (tableCell.Rows == null || tableCell.Rows.Count == 0)
      {
        tableCell.TableLayoutSpecific = new ColumnWidth[tableCell.Rows == null ? 1 : tableCell.Rows.Count];
        return;
      }
      ColumnWidth[] columnDescriptors = CreateColumnDescriptors(tableCell);
      tableCell.TableLayoutSpecific = columnDescriptors;
      int cols = columnDescriptors.Length;
      // continuations[row, col] marks cells that widen the cell to their left instead of holding
      // content.
      bool[,] continuations = new bool[tableCell.Rows.Count, cols];

      for (int col = 0; col < cols; col++)
      {
        for (int row = 0; row < tableCell.Rows.Count; row++)
        {
          BoxCell boxCell = tableCell.Rows[row][col] as BoxCell;
          if (boxCell != null)
            continuations[row, col] = boxCell.WidthSpecifier == WidthSpecifier.ColumnContinuation;
        }
      }

      // rule: table widths determined:
      //  take the maximum width of all width of all cells in a fixed-sized column or of all columns whose width was computed 
      for (int col = 0; col < cols; col++)
      {
        // First pass, single-column cells only. Continuation cells are skipped, and so is any cell
        // followed by a continuation, since it spans several columns.
        BoxCell tbc = null;
        double columnMaximum = 0;
        double columnMinimum = 0;
        for (int row = 0; row < tableCell.Rows.Count; row++)
        {
          if (!continuations[row, col])
          {
            if (col + 1 < cols && continuations[row, col + 1])
              continue;
            IBoxCell bx = tableCell.Rows[row][col];
            double mins = 0;
            double maxs = 0;
            PrepareLayoutWidth(bx, ref mins, ref maxs, 0);
            tbc = bx as BoxCell;
            if (tbc != null)
            {
              // A Fixed cell cannot shrink, so its minimum is raised to its maximum.
              if (tbc.WidthSpecifier == WidthSpecifier.Fixed)
                mins = Math.Max(mins, maxs);
            }
            columnMaximum = Math.Max(columnMaximum, maxs);
            columnMinimum = Math.Max(columnMinimum, mins);
          }
        }
        columnDescriptors[col].MinimumFixedWidth = columnMinimum;
        columnDescriptors[col].MaximumFixedWidth = columnMaximum;
      }
      // rule: table widths determined:
      //  take the maximum width of all cells in the column span greater than one in fixed space 
      for (int col = 0; col < cols; col++)
      {
        // Second pass, spanning cells. Each one's width minus what the continued columns already
        // need from the first pass must fit in its starting column. For example, a spanning cell
        // 250 wide over a next column with maximum 100 adds 150 to the first column.
        double columnMaximum = 0;
        double columnMinimum = 0;
        for (int row = 0; row < tableCell.Rows.Count; row++)
        {
          if (!continuations[row, col])
          {
            if (col + 1 < cols && continuations[row, col + 1])
            {
              IBoxCell bx = tableCell.Rows[row][col];
              double mins = 0;
              double maxs = 0;
              PrepareLayoutWidth(bx, ref mins, ref maxs, 0);
              BoxCell tbc = bx as BoxCell;
              if (tbc != null)
              {
                if (tbc.WidthSpecifier == WidthSpecifier.Fixed)
                  mins = Math.Max(mins, maxs);
              }
              for (int j = col + 1; j < cols; j++)
              {
                if (!continuations[row, j])
                  break;
                mins -= columnDescriptors[j].MinimumFixedWidth;
                maxs -= columnDescriptors[j].MaximumFixedWidth;
              }
              columnMaximum = Math.Max(columnMaximum, maxs);
              columnMinimum = Math.Max(columnMinimum, mins);
            }
          }
        }
        // Spanning cells can only widen a column, never narrow what the first pass found.
        columnDescriptors[col].MinimumFixedWidth = Math.Max(columnMinimum, columnDescriptors[col].MinimumFixedWidth);
        columnDescriptors[col].MaximumFixedWidth = Math.Max(columnMaximum, columnDescriptors[col].MaximumFixedWidth);
      }
      for (int i = 0; i < cols; i++)
      {
        minimum += columnDescriptors[i].MinimumFixedWidth;
        maximum += columnDescriptors[i].MaximumFixedWidth;
      }
      // A preferred width can raise the table's maximum but never lowers it, nor changes the
      // minimum.
      if (tableCell.PreferredWidth.HasValue)
      {
        maximum = Math.Max(maximum, tableCell.PreferredWidth.Value);
      }
    }

    /// <summary>
    /// Prepares the layout width.
    /// </summary>
    /// <param name="cell">The cell.</param>
    /// <param name="minimum">The minumum width for this cell.</param>
    /// <param name="maximum">The maximum width for this cell.</param>
    /// <param name="lineContinuation">The line continuation.</param>
    protected void PrepareLayoutWidth(ICell cell, ref double minimum, ref double maximum, double lineContinuation)
    {
      // Walks a sibling chain. lineContinuation sums the widths on the current line so that
      // maximum is the widest unwrapped line. For example, text 40, an inline box 30, a newline
      // and then text 50 give maximum 70. minimum is the widest single piece.
      while (cell != null)
      {
        INewlineCell newLine = cell as INewlineCell;
        ITextCell textCell = cell as ITextCell;
        IBoxCell boxCell = cell as IBoxCell;
        ITableCell tableCell = cell as ITableCell;
        IImageCell imageCell = cell as IImageCell;
        // A newline starts a new line count; it adds no width itself.
        if (newLine != null)
        {
          // maximum and minimum stay the same
          lineContinuation = 0;
          cell.LayoutSpecific1 = 0;
          cell.LayoutSpecific2 = 0;
        }
        else if (textCell != null)
        {
          // Text stores its em dash minimum and full measured width for later layout and
          // splitting.
          ContentWidth(textCell, out double width, out double mW);
          cell.LayoutSpecific1 = mW;
          cell.LayoutSpecific2 = width;
          lineContinuation += width;
          maximum = Math.Max(lineContinuation, maximum);
          minimum = Math.Max(mW, minimum);
        }
        else if (boxCell != null)
        {
          // A box's width is its own content's width, found with fresh accumulators, plus the
          // horizontal extents of inner margin, outer margin and frame.
          double mins = 0;
          double maxs = 0;
          PrepareLayoutWidth(boxCell.InnerCell, ref mins, ref maxs, 0);
          double totalXExtent = boxCell.InnerMargin.HorizontalExtents + boxCell.OuterMargin.HorizontalExtents + boxCell.Frame.HorizontalExtents;
          mins += totalXExtent;
          maxs += totalXExtent;

          cell.LayoutSpecific1 = mins;
          cell.LayoutSpecific2 = maxs;
          if (boxCell.Inline)
          {
            lineContinuation += maxs;
            maximum = Math.Max(lineContinuation, maximum);
            minimum = Math.Max(mins, minimum);
          }
          else
          {
            // A block box does not join the current line: it counts only on its own, and content
            // after it is counted as a new line.
            lineContinuation = 0;
            maximum = Math.Max(maxs, maximum);
            minimum = Math.Max(mins, minimum);
          }
        }
        else if (imageCell != null)
        {
          // Images are fixed: their current width is both minimum and maximum.
          cell.LayoutSpecific1 = imageCell.Place.Width;
          cell.LayoutSpecific2 = cell.LayoutSpecific1;
          lineContinuation += cell.LayoutSpecific1;
          maximum = Math.Max(lineContinuation, maximum);
          minimum = Math.Max(cell.LayoutSpecific1, minimum);
        }
        else if (tableCell != null)
        {
          // Tables report the sum of their column widths and join the current line like inline
          // content.
          double mins;
          double maxs;
          DetermineTableColumnWidth(tableCell, out maxs, out mins);
          cell.LayoutSpecific1 = mins;
          cell.LayoutSpecific2 = maxs;
          lineContinuation += maxs;
          maximum = Math.Max(lineContinuation, maximum);
          minimum = Math.Max(mins, minimum);
        }
        else
        {
          // Any other kind of cell is treated as fixed at its current width.
          cell.LayoutSpecific1 = cell.Place.Width;
          cell.LayoutSpecific2 = cell.LayoutSpecific1;
          lineContinuation += cell.LayoutSpecific1;
          maximum = Math.Max(lineContinuation, maximum);
          minimum = Math.Max(cell.LayoutSpecific1, minimum);
        }
        cell = cell.Next;
      }
    }
    /// <summary>
    /// Prints one line per cell, indented two spaces per nesting level, and recurses into boxes and
    /// into every table cell.
    /// </summary>
    private void Dump(int indent, ICell cell)
    {
      while (cell != null)
      {
        INewlineCell newLine = cell as INewlineCell;
        ITextCell textCell = cell as ITextCell;
        IBoxCell boxCell = cell as IBoxCell;
        ITableCell tableCell = cell as ITableCell;
        IImageCell imageCell = cell as IImageCell;
        if (newLine != null)
        {
          Console.WriteLine("{0}Newline", new string(' ', indent * 2));
        }
        else if (textCell != null)
        {
          Console.WriteLine("{0}Text,    {1} min={2:F3}, max={3:F3}, content='{4}'", new string(' ', indent * 2), cell.Place, cell.LayoutSpecific1, cell.LayoutSpecific2, textCell.Text);
        }
        else if (boxCell != null)
        {
          Console.WriteLine("{0}Box,     {1} min={2:F3}, max={3:F3}, inner={4:F3}, outer={5:F3}, frame={6}", new string(' ', indent * 2), cell.Place, cell.LayoutSpecific1, cell.LayoutSpecific2,
            boxCell.InnerMargin.All, boxCell.OuterMargin.All, boxCell.Frame);
          Dump(indent + 1, boxCell.InnerCell);
        }
        else if (imageCell != null)
        {
          Console.WriteLine("{0}Image,   {1} min={2:F3}, max={3:F3}", new string(' ', indent * 2), cell.Place, cell.LayoutSpecific1, cell.LayoutSpecific2);
        }
        else if (tableCell != null)
        {
          Console.WriteLine("{0}Table,   {1} min={2:F3}, max={3:F3}", new string(' ', indent * 2), cell.Place, cell.LayoutSpecific1, cell.LayoutSpecific2);
          for (int row = 0; row < tableCell.Rows.Count; row++)
          {
            IList<IBoxCell> boxCells = tableCell.Rows[row];
            for (int col = 0; col < boxCells.Count; col++)
            {
              Console.WriteLine("{0}Row{1} Col{2}", new string(' ', (indent + 1) * 2), row + 1, col + 1);
              Dump(indent + 1, boxCells[col]);
            }
          }
        }
        else
        {
          Console.WriteLine("{0}Plain,   {1} min={2:F3}, max={3:F3}", new string(' ', indent * 2), cell.Place, cell.LayoutSpecific1, cell.LayoutSpecific2);
        }
        cell = cell.Next;
      }
    }

    /// <summary>
    /// Per-column state for a table. WidthFactor 0 means fixed. Minimum and maximum come from
    /// DetermineTableColumnWidth, and AbsoluteFixedWidth from DistributeTableColumns, which
    /// LayoutRow then uses.
    /// </summary>
    protected class ColumnWidth
    {
      public ColumnWidth(int index, double widthFactor)
      {
        Index = index;
        WidthFactor = widthFactor;
      }
      public int Index { get; set; }
      public double WidthFactor { get; set; }
      public double MinimumFixedWidth { get; set; }
      public double MaximumFixedWidth { get; set; }
      public double AbsoluteFixedWidth { get; set; }
    }

    /// <summary>
    /// Controls the page overflow detection during layout operations
    /// </summary>
    protected class LayoutController
    {
      /// <summary>
      /// One entry per box or table currently being laid out, innermost on top. m_top mirrors the
      /// top entry so Advance can record progress on it.
      /// </summary>
      Stack<PartialLayoutObject> m_layoutStack = new Stack<PartialLayoutObject>();
      PartialLayoutObject m_top;
      ICell m_startingCell;

      internal LayoutController(ICell startingCell, CellLayouter parent)
      {
        Pages = new List<ICell>();
        m_startingCell = startingCell;
        Layouter = parent;
        // Layout starts with the full page height available.
        SpareHeight = Layouter.PageHeight;
      }

      /// <summary>
      /// Gets or sets the pages.
      /// </summary>
      /// <value>The pages.</value>
      internal IList<ICell> Pages { get; private set; }

      /// <summary>
      /// Gets or sets the layouter.
      /// </summary>
      /// <value>The layouter.</value>
      private CellLayouter Layouter { get; set; }

      internal void Run(double pageWidth)
      {
        // Each pass adds the current starting box as a page and lays it out from the top. Without
        // an overfill, layout is finished. Otherwise the box is cut, a new box holding the rest
        // becomes the next start and the loop repeats.
        while (m_startingCell != null)
        {
          Pages.Add(m_startingCell);
          PageOverfillException pof = Layouter.LayoutCell(m_startingCell, 0, pageWidth, 0, 0, this);
          if (pof == null)
          {
            m_startingCell = null; // all cells laid out
          }
          else
          {
            // Only an overflow inside the page's own top box can be split; any other overfill is
            // rethrown.
            if (pof.Stack.Length < 1)
              throw pof;
            IBoxCell bx = m_startingCell as IBoxCell;
            if (bx == null || pof.Stack[0].Cell != bx)
              throw pof;
            // If nothing in the top box was placed, only the box, inner box, table case with a
            // non-negative recorded row can still be split; anything else cannot fit an empty
            // page.
            if (pof.Stack[0].OperatedElement == null)
            {
              if (pof.Stack.Length < 3 || !(pof.Stack[1].Cell is IBoxCell) || !(pof.Stack[2].Cell is ITableCell) || pof.Stack[2].OperatedLine < 0)
                throw pof;
            }
            // The next page starts with a new box built from the page box, with its size reset to
            // force layout again and its width hints carried over.
            m_startingCell = new BoxCell(bx);
            m_startingCell.Place.Width = 0; // relayout
            m_startingCell.Place.Height = 0;
            m_startingCell.LayoutSpecific1 = bx.LayoutSpecific1;
            m_startingCell.LayoutSpecific2 = bx.LayoutSpecific2;

            // True when at least one element of the page box fitted on this page.
            bool finishFrameWithMe = pof.Stack[0].OperatedElement != null;
            int lastTableRow = -1;
            // When the overflow came from a table inside an inner box, the table is cut after the
            // last completed row. If only row 0 fitted after other content, the table is cut there
            // only when that row plus the inner box's vertical insets exceeds a quarter page. For
            // example, 250 on a page 800 high gives 1000 > 800, so the cut is made. Otherwise the
            // whole table moves on.
            if (pof.Stack.Length >= 3 && (pof.Stack[1].Cell is IBoxCell) && pof.Stack[2].Cell is ITableCell && pof.Stack[2].OperatedLine >= 0)
            {
              IBoxCell innerBox = pof.Stack[1].Cell as IBoxCell;
              ITableCell innerTable = pof.Stack[2].Cell as ITableCell;
              if (!finishFrameWithMe)
              {
                lastTableRow = pof.Stack[2].OperatedLine + 1;
              }
              else if (pof.Stack[2].OperatedLine > 0)
              {
                lastTableRow = pof.Stack[2].OperatedLine + 1;
              }
              else
              {
                if ((innerTable.Rows[0][0].Place.Height + innerBox.OuterMargin.VerticalExtents + innerBox.InnerMargin.VerticalExtents + innerBox.Frame.VerticalExtents) * 4 > Layouter.PageHeight)
                  lastTableRow = 1;
              }
              if (lastTableRow > 0)
              {
                // 0 is the block, 1 is the inner box, 2 is the table, 3 is the frame cell
                BoxCell newBoxCell = new BoxCell(innerBox);
                newBoxCell.Place.Width = 0; // relayout
                newBoxCell.Place.Height = 0;
                newBoxCell.LayoutSpecific1 = innerBox.LayoutSpecific1;
                newBoxCell.LayoutSpecific2 = innerBox.LayoutSpecific2;
                // A new inner box holding the moved rows starts the next page, followed by
                // whatever came after the original inner box; the original inner box ends its
                // chain here.
                newBoxCell.Next = innerBox.Next;
                innerBox.Next = null;
                ((IBoxCell)m_startingCell).InnerCell = newBoxCell;
                // The new table takes the rows from lastTableRow onward, and those rows are
                // removed from the original.
                TableCell newTableCell = new TableCell(innerTable);
                newTableCell.Place.Height = 0;
                newTableCell.LayoutSpecific1 = innerTable.LayoutSpecific1;
                newTableCell.LayoutSpecific2 = innerTable.LayoutSpecific2;
                newBoxCell.InnerCell = newTableCell;
                newTableCell.SetFrom(innerTable, lastTableRow);
                if (innerTable is TableCell)
                {
                  ((TableCell)innerTable).RemoveFrom(lastTableRow);
                }
                else
                {
                  while (innerTable.Rows.Count > lastTableRow)
                    innerTable.Rows.RemoveAt(innerTable.Rows.Count - 1);
                }
                // Heights on this page are rebuilt from the bottom of the last remaining row up
                // through the inner box and the page box, each adding its bottom insets.
                IBoxCell lastCrippledRow = innerTable.Rows[innerTable.Rows.Count - 1][0];
                innerTable.Place.Height = lastCrippledRow.Place.Bottom;
                innerBox.Place.Height = innerTable.Place.Bottom + innerBox.OuterMargin.BottomExtent + innerBox.InnerMargin.BottomExtent + innerBox.Frame.BottomExtent;
                bx.Place.Height = innerBox.Place.Bottom + bx.OuterMargin.BottomExtent + bx.InnerMargin.BottomExtent + bx.Frame.BottomExtent;
                continue;
              }
            }
            // Without a table cut, the page ends after the last placed element, which requires
            // that something was placed.
            if (!finishFrameWithMe) // should never be the case with three elements and a non-empty table in nonlast element
              throw pof;
            // The page ends after the last child that fitted, or after the newline that ended its
            // line; the rest of the chain becomes the content of the next page's box and is cut
            // off from this one.
            bx.Place.Height = pof.Stack[0].OperatedElement.Place.Bottom + bx.OuterMargin.BottomExtent + bx.InnerMargin.BottomExtent + bx.Frame.BottomExtent;
            ICell lastOnPage = pof.Stack[0].OperatedElement.Next is INewlineCell ? pof.Stack[0].OperatedElement.Next : pof.Stack[0].OperatedElement;
            ((IBoxCell)m_startingCell).InnerCell = lastOnPage.Next;
            lastOnPage.Next = null;
          }
        }
      }

      /// <summary>
      /// A snapshot of the open containers, outermost first, so index 0 is the page box. An
      /// overfill keeps it even after Leave pops the entries.
      /// </summary>
      internal PartialLayoutObject[] Stack
      {
        get
        {
          return m_layoutStack.Reverse().ToArray();
        }
      }

      internal void Enter(IBoxCell box)
      {
        // A box's content is positioned from the box's own top, so its room is the parent's spare
        // minus the box's top and its bottom insets. For example, spare 800, top 100 and bottom
        // insets 10 leave 690.
        double spareHeight = SpareHeight - box.Frame.BottomExtent - box.InnerMargin.BottomExtent - box.OuterMargin.BottomExtent - box.Place.Top;
        m_top = new PartialLayoutObject(box);
        m_top.SpareHeight = spareHeight;
        SpareHeight = spareHeight;
        m_layoutStack.Push(m_top);
      }

      internal void Enter(ITableCell table)
      {
        // A table has no insets, so only its top position is subtracted.
        double spareHeight = SpareHeight - table.Place.Top;
        m_top = new PartialLayoutObject(table);
        m_top.SpareHeight = spareHeight;
        SpareHeight = spareHeight;
        m_layoutStack.Push(m_top);
      }

      internal void Leave()
      {
        // Restores the parent's remaining height; when the stack empties, the full page height is
        // available again.
        m_layoutStack.Pop();
        if (m_layoutStack.Count == 0)
        {
          m_top = null;
          SpareHeight = Layouter.PageHeight;
        }
        else
        {
          m_top = m_layoutStack.Peek();
          SpareHeight = m_top.SpareHeight;
        }
      }

      internal void Advance(ICell processed)
      {
        // Records the last element placed in the innermost box; Run cuts the page after it.
        if (m_top == null || !(m_top.Cell is IBoxCell))
          throw new InvalidOperationException("The currently processed element is not a box.");
        m_top.OperatedElement = processed;
      }

      internal void Advance(int row)
      {
        // Records the last completed row of the innermost table; Run uses it to cut the table.
        if (m_top == null || !(m_top.Cell is ITableCell))
          throw new InvalidOperationException("The currently processed element is not a table.");
        m_top.OperatedLine = row;
      }

      /// <summary>
      /// Height still free below the top of the innermost open container, in that container's
      /// coordinates.
      /// </summary>
      internal double SpareHeight { get; private set; }
    }
  }
}
