namespace Brimerel.MethodEditor.DataProcessing.TypeSetter
{
	public enum WidthSpecifier
	{
		/// <summary> Fill available width </summary>
		Fill = 0,

		/// <summary> The same value as Fill: the width is the column's weight in the spare width </summary>
		Ignored = Fill,

		/// <summary> Fit the width required for a word </summary>
		Fixed = 1,

		/// <summary> Use a specified width in screen pixels </summary>
		Pixel = 2,

		/// <summary> Use a specified width in points (72 points per inch) </summary>
		Point = 3,

		/// <summary> Used internally to indicate that a cell extends a cell to the left </summary>
		ColumnContinuation = 4,
	}
}
