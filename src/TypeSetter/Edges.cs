/*
 * Bit flags for the four edges, combinable bitwise; All sets all four.
 */
using System;


namespace Brimerel.MethodEditor.DataProcessing.TypeSetter
{
	[Flags]
	internal enum Edges
	{
		None   = 0x00,
		Top    = 0x01,
		Left   = 0x02,
		Bottom = 0x04,
		Right  = 0x08,
		All    = Top | Left | Bottom | Right,
	}
}
