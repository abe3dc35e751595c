/*
 * Wraps one character with line-breaking attributes taken from its Unicode category. These say how
 * strongly a break is allowed before and after it, how many width positions it counts for, and
 * whether it is dropped at a break, dropped at once, or ends a line. Newline handling runs last in
 * the constructor, so it overrides the category's UsedCounts and BreakWeightBefore.
 */
namespace Brimerel.MethodEditor.DataProcessing.TypeSetter {
    using System;
    using System.Globalization;
    using System.Text;

    // for internal use only
    public class RichChar {
        public char Char;
        public UnicodeCategory Category;
        /// <summary>
        /// Set by the constructor from 0 up to 3. Newlines, separators, spaces and format
        /// characters get 3, opening punctuation 2 before it and closing punctuation 2 after it.
        /// </summary>
        public int BreakWeightBefore;
        public int BreakWeightAfter;
        /// <summary>
        /// 0 for modifier letters, combining marks and newlines, 1 for everything else.
        /// </summary>
        public int UsedCounts;
        public bool RemovableOnBreak;
        public bool ImmediateRemove;
        public bool NewLine;

        public override string ToString() {
            var builder = new StringBuilder();
            // Control characters print as a four-digit hex escape.
            if (Category == UnicodeCategory.Control)
                builder.AppendFormat(@"\u{0:X4}", (int)Char);
            else
                builder.Append(Char);
            builder.AppendFormat(
                @"{{Cat={0}, BrkWght={1},{2}, UsedCnt={3}, RmveOnBrk={4}, ImmedRmve={5}, NL={6}}}"
                , Category, BreakWeightBefore, BreakWeightAfter, UsedCounts
                , RemovableOnBreak, ImmediateRemove, NewLine
            );
            return builder.ToString();
        }

        public RichChar(char c) {
            Char = c;
            // The no-break space is classed as a letter, so it matches no break case and keeps
            // break weights of 0 instead of becoming a breakable space.
            Category = c == '\xA0' ? UnicodeCategory.LowercaseLetter : Char.GetUnicodeCategory(c);
            BreakWeightBefore = 0;
            BreakWeightAfter = 0;
            UsedCounts = 1;
            RemovableOnBreak = false;
            ImmediateRemove = false;
            // Line feed is the only control character treated as a newline; the switch marks every
            // other control character ImmediateRemove.
            NewLine = c == '\x0A';
            switch (Category) {
                case UnicodeCategory.LineSeparator:
                case UnicodeCategory.ParagraphSeparator:
                    // as the line separator has no glyph representation, we should allow a line break
                    BreakWeightBefore = 3;
                    BreakWeightAfter = 3;
                    RemovableOnBreak = true;
                    NewLine = true;
                    break;
                case UnicodeCategory.ClosePunctuation:
                case UnicodeCategory.FinalQuotePunctuation:
                    BreakWeightAfter = 2;
                    break;
                case UnicodeCategory.OpenPunctuation:
                case UnicodeCategory.InitialQuotePunctuation:
                    BreakWeightBefore = 2;
                    break;
                case UnicodeCategory.SpaceSeparator:
                case UnicodeCategory.Format: // allow little space [if needed by font]
                    BreakWeightBefore = 3;
                    BreakWeightAfter = 3;
                    RemovableOnBreak = true;
                    break;
                case UnicodeCategory.Control:
                    ImmediateRemove = (!NewLine);
                    break;
                // define as non-displayed - means that we add their width to the preceeding character
                case UnicodeCategory.ModifierLetter:
                case UnicodeCategory.NonSpacingMark:
                case UnicodeCategory.SpacingCombiningMark:
                    UsedCounts = 0;
                    break;
                case UnicodeCategory.OtherPunctuation:
                    break;
            }
            // Runs after the switch, so line feeds and line or paragraph separators all end with
            // BreakWeightBefore 3 and UsedCounts 0. BreakWeightAfter stays 0 for a line feed.
            if (NewLine) {
                BreakWeightBefore = 3;      // increase chance to break ...
                UsedCounts = 0;             // ... but do not add to line width (immediate effect of this newline)
            }
        }
    }
} // namespace Brimerel.MethodEditor.DataProcessing.TypeSetter
