using System;

namespace Brimerel.MethodEditor.DataProcessing.TypeSetter
{
    /// <summary>
    /// A horizontal part, read through HorizontalMask, and a vertical part, read through
    /// VerticalMask; Default (None) leaves both open. Center and HorCenter, Middle, VCenter and
    /// VertCenter, and Baseline and BaselineTop are the same values under other names.
    /// </summary>
    [Flags]
    public enum Alignment
    {
        None           = 0x00,
        Default        = None,

        Left           = 0x01,
        Center         = 0x02,
        HorCenter      = Center,
        Right          = 0x03,
        Justified      = 0x04,
        HorizontalMask = 0x0F,

        Top            = 0x10,
        Middle         = 0x20,
        VCenter        = Middle,
        VertCenter     = Middle,
        Bottom         = 0x30,
        Baseline       = 0x40,
        BaselineTop    = Baseline,
        VerticalMask   = 0xF0,
    }
}
