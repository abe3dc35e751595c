/*
 * Style bit flags, e.g. Bold|Italic is 6; Default (-1) sets every bit.
 */
using System;


namespace Brimerel.MethodEditor.DataProcessing.TypeSetter
{
	[Flags]
	internal enum TextFormat
	{
		Default    = -1,
		None       = 0,
		Regular    = 1,
		Bold       = 2,
		Italic     = 4,
		Underlined = 8,
	}
}
