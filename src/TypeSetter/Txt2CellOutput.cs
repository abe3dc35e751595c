using System.Collections.Generic;


namespace Brimerel.MethodEditor.DataProcessing.TypeSetter
{
	/// <summary>
	/// Defines the output data of the Txt2Cell data processors.
	/// </summary>
	internal class Txt2CellOutput : ITxt2CellOutput
	{
		/// <summary>
		/// The page list is stored as given, not copied.
		/// </summary>
		internal Txt2CellOutput(IList<ICell> pages)
		{
			Pages = pages;
		}


		public IList<ICell> Pages { get; private set; }
	}
}
