/*
 * Checks the type setter without the engine: markup is parsed by a parser controller and laid out
 * by a monospaced or proportional layouter, and the tests read the resulting cells with page
 * coordinates. They cover how markup turns into fonts, lines, table columns and alignment, how
 * parse errors are reported, how Extents and Frame values share and copy their state, and how
 * layout breaks words, lines, pages and tables. Most cases use the monospaced layouter, where
 * widths and heights count characters and lines, so expected places are exact whole numbers.
 */
using System;
using System.Linq;
using System.Xml;
using Brimerel.Framework.DataProcessing.DataTypes;
using Brimerel.MethodEditor.DataProcessing.TypeSetter;
using Xunit;

namespace Brimerel.MethodEditor.DataProcessing.Tests
{
    public class TypeSetterTests
    {
        static ITableCell FirstTable(ICell page)
        {
            // Helpers.Cells walks in document order, so this is the outermost first table, not a
            // nested one.
            return Helpers.Cells(page).Select(item => item.Cell).OfType<ITableCell>().First();
        }

        [Fact]
        public void MarkupReachesFontsLinesAndColumns()
        {
            var page = Helpers.LayoutMono(
                "plain <Span Style=\"Bold,Italic,Underlined\">styled</Span><Newline/>next"
                + "<Table CellWidth1=\"1\" CellWidth2=\"1\" PreferredWidth=\"30\">"
                + "<Row><Cell>left</Cell><Cell>right</Cell></Row><Row><Cell>spanning</Cell><Cell Combine=\"\"/></Row></Table>", 30, 10).Single();
            // Keys are trimmed because merged text keeps trailing spaces, such as "plain ".
            var texts = Helpers.Texts(page).ToDictionary(text => text.Cell.Text.Trim());

            var styled = texts["styled"].Cell.Font;
            Assert.True(styled.Bold && styled.Italic && styled.Underline);
            Assert.False(texts["plain"].Cell.Font.Bold);
            // The Newline puts "next" at the start of the second line.
            Assert.Equal((0.0, 1.0), (texts["next"].Left, texts["next"].Top));
            // Two columns of weight 1 share the preferred width of 30 evenly, so the right one
            // starts at 15.
            Assert.Equal((0.0, 15.0), (texts["left"].Left, texts["right"].Left));
            Assert.Equal(texts["left"].Top, texts["right"].Top);
            // A cell with Combine joins the one before it, so "spanning" takes the full 30
            // columns.
            Assert.Equal(30, FirstTable(page).Rows[1][0].Place.Width);
        }

        [Fact]
        public void ProportionalTypesettingWithoutTheEngineMeasuresLinesInPoints()
        {
            var controller = new ProportionalParserController(Mode.Paragraph, "DejaVu Sans", 10, Ligatures.Automatic, Kerning.Automatic, null);
            var parsed = Helpers.Parse(controller, "small<Newline/><Span Size=\"20\">big</Span><Newline/>small again", out Exception exception);
            Assert.Null(exception);

            // Page width 300 and height 500 in points, big enough for one page.
            var page = new ProportionalCellLayouter(300, 500).Layout(parsed).Single();

            var tops = Helpers.Texts(page).Select(text => text.Top).ToArray();
            Assert.Equal(3, tops.Length);
            // A 10-point line advances the next line by between 10 and 15 points.
            Assert.True(tops[1] - tops[0] > 10 && tops[1] - tops[0] < 15);
            // The 20-point line must advance at least twice as far as the 10-point one; 0.01
            // allows for rounding.
            Assert.True(tops[2] - tops[1] > 2 * (tops[1] - tops[0]) - 0.01);
        }

        [Fact]
        public void ParserErrorsNameTheirCause()
        {
            // Each pair is markup the parser must refuse and a part of the message it must give.
            var cases = new[]
            {
                ("<CellRendering Version=\"1.0\"/>", "has no property \"Version\" or is has the wrong value"),
                ("<CellRendering/>", "has no property \"Version\" or is has the wrong value"),
                ("<CellRendering Version=\"2.0\"><Unknown/></CellRendering>", "Unexpected node \"Unknown\"(Element) in \"CellRendering\""),
                ("<CellRendering Version=\"2.0\"><Span Size=\"500\">x</Span></CellRendering>", "is not within the range"),
                ("<CellRendering Version=\"2.0\"><Span Size=\"big\">x</Span></CellRendering>", "has no numeric value"),
                ("<CellRendering Version=\"2.0\"><Table Inline=\"yes\" CellWidth1=\"1\"/></CellRendering>", "has property \"Inline\" with a non-empty value"),
                ("<CellRendering Version=\"2.0\"><Newline Distance=\"2\" Factor=\"2\"/></CellRendering>", "more than one extent property"),
                ("<CellRendering Version=\"2.0\"><Span Style=\"Bold,Regular\">x</Span></CellRendering>", "Cannot mix \"Style\" value \"Regular\" with others"),
                ("<CellRendering Version=\"2.0\"><Table CellWidth1=\"1\"><Row><Cell/><Cell/></Row></Table></CellRendering>", "More \"Cell\"s present in \"Row\""),
                ("<CellRendering Version=\"2.0\"><Table><Row><Cell>x</Cell></Row></Table></CellRendering>", "More \"Cell\"s present in \"Row\""),
                ("<CellRendering Version=\"2.0\"><Table CellWidth1=\"1\" CellWidth3=\"1\"/></CellRendering>", "Missing property \"CellWidth2\""),
            };
            var controller = new MonospacedParserController(Mode.Paragraph, "Courier New", 11, null);
            foreach (var (markup, message) in cases)
            {
                // A failed parse returns null and hands the error back through the out parameter
                // instead of throwing.
                Assert.Null(controller.ParseText(markup, out Exception exception));
                Assert.IsType<XmlException>(exception);
                Assert.Contains(message, exception.Message);
            }

            controller.ParseText("<CellRendering Version=\"2.0\">\n  text <Bad/></CellRendering>", out Exception located);
            // The error carries the place of <Bad/> on the second line of the markup, so a caller
            // can point the user at it.
            Assert.Equal((2, 9), (((XmlException)located).LineNumber, ((XmlException)located).LinePosition));
        }

        [Fact]
        public void TextCollapsesWhiteSpaceAndMergesAdjacentTextOfOneFormat()
        {
            // Tabs, newlines and runs of spaces collapse to one space; the plain Span has the same
            // format as its surroundings, so only the bold "e" starts a new text.
            var texts = Helpers.Texts(Helpers.ParseMono("a \t\n  b<Span>c</Span>d <Span Style=\"Bold\">e</Span>"));

            Assert.Equal(new[] { "a bcd ", "e" }, texts.Select(text => text.Cell.Text));
        }

        [Fact]
        public void ExtentsTrackTheirCommonValueAndEmptyInstancesCopyOnChange()
        {
            var extents = Extents.CreateFrom(2.0);
            extents.LeftExtent = 3;
            // All is -1 once the four extents no longer share a value.
            Assert.Equal(-1, extents.All);
            extents.LeftExtent = 2;
            // Making them equal again brings back the common value.
            Assert.Equal(2, extents.All);

            var empty = Extents.CreateFrom(0.0);
            var otherEmpty = Extents.CreateFrom(0.0);
            // Both empty instances may start out shared, yet changing one must leave the other at
            // 0.
            empty.All = 0;
            empty.TopExtent = 4;
            Assert.Equal((4.0, 0.0), (empty.TopExtent, otherEmpty.TopExtent));

            var emptyFrame = Frame.CreateFrom(0);
            var frameCopy = Frame.CreateFrom(emptyFrame);
            // A copy of an empty frame changes on its own and leaves later empty frames at width
            // 0.
            frameCopy.Width = 5;
            Assert.Equal((5.0, 0.0), (frameCopy.Width, Frame.CreateFrom(0).Width));

            var box = new BoxCell((IFontInfo)null) { FrameWidth = 2, FramePosition = Edges.Top | Edges.Bottom };
            IFrame frame = box.Frame;
            // FrameWidth applies only to the edges in FramePosition, so top and bottom get 2, left
            // and right 0, and All is -1.
            Assert.Equal((2.0, 2.0, 0.0, 0.0, -1.0), (frame.TopExtent, frame.BottomExtent, frame.LeftExtent, frame.RightExtent, frame.All));
            // A frame built from another keeps the missing common value.
            Assert.Equal(-1.0, Frame.CreateFrom(frame).All);
        }

        [Fact]
        public void ACopiedNewlineKeepsItsLineSpacing()
        {
            var newline = Helpers.Cells(Helpers.ParseMono("a<Newline/>b")).Select(item => item.Cell).OfType<NewlineCell>().Single();

            // A plain Newline has a distance factor of 1, and the clone must keep it.
            Assert.Equal(1.0, ((INewlineCell)newline.Clone()).DistanceFactor);
        }

        [Fact]
        public void WordLongerThanTheLineIsCutHard()
        {
            // The word has 36 characters and no break point, so the 30-column line cuts it after
            // the 30th.
            var texts = Helpers.Texts(Helpers.LayoutMono("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghij", 30, 5).Single());

            Assert.Equal(new[] { "ABCDEFGHIJKLMNOPQRSTUVWXYZabcd", "efghij" }, texts.Select(text => text.Cell.Text));
        }

        [Fact]
        public void RightAndCentreAlignmentMoveAShortLine()
        {
            // "abc" is 3 wide in 30 columns: right alignment puts it at 30 - 3 = 27, centring at
            // 13, as the test expects for half of 27.
            foreach (var (align, left) in new[] { ("Right", 27.0), ("Center", 13.0) })
            {
                var page = Helpers.LayoutMono("<Table CellWidth1=\"1\" PreferredWidth=\"30\" CellAlign1=\"" + align + "\"><Row><Cell>abc</Cell></Row></Table>", 30, 5).Single();
                Assert.Equal(left, Helpers.Texts(page).Single().Left);
            }

            // A block box followed by text is moved once, with its own line.
            var block = Helpers.LayoutMono("<Table CellWidth1=\"1\" PreferredWidth=\"30\" CellAlign1=\"Center\"><Row><Cell>"
                + "<Table CellWidth1=\"\"><Row><Cell>abc</Cell></Row></Table>xy</Cell></Row></Table>", 30, 5).Single();
            // Each line is centred on its own width: the 3-wide box at 13 and "xy", 2 wide, at 14.
            Assert.Equal(new[] { 13.0, 14.0 }, Helpers.Texts(block).Select(text => text.Left));
        }

        [Fact]
        public void FillColumnsShareTheTableWidthWhenOneNeedsMoreThanItsShare()
        {
            // No PreferredWidth here; the weights 1 and 2 alone would split 30 columns as 10 and
            // 20.
            var page = Helpers.LayoutMono(
                "<Table CellWidth1=\"1\" CellWidth2=\"2\"><Row><Cell><Table CellWidth1=\"\"><Row><Cell>ABCDEFGHIJKL</Cell></Row></Table></Cell>"
                + "<Cell>The quick brown fox jumps over the lazy dog and keeps on running far away.</Cell></Row></Table>", 30, 10).Single();

            var row = FirstTable(page).Rows[0];
            // The left column must hold a 12-character word that cannot wrap, so it gets 12 and
            // the right one keeps the remaining 18.
            Assert.Equal((12.0, 18.0), (row[0].Place.Width, row[1].Place.Width));
            Assert.All(Helpers.Texts(page), text => Assert.True(text.Left + text.Cell.Place.Width <= 30, text.Cell.Text));
        }

        [Fact]
        public void PagesAfterALineBreakStartAtTheTop()
        {
            // Seven lines on pages of five lines.
            var pages = Helpers.LayoutMono("L1<Newline/>L2<Newline/>L3<Newline/>L4<Newline/>L5<Newline/>L6<Newline/>L7", 40, 5);

            Assert.Equal(2, pages.Count);
            var second = Helpers.Texts(pages[1]);
            // The second page starts at the top with L6 instead of going on from the previous
            // page's position.
            Assert.Equal(new[] { ("L6", 0.0), ("L7", 1.0) }, second.Select(text => (text.Cell.Text, text.Top)));
        }

        [Fact]
        public void ACellMovedDownBelowThePageStartsTheNextPage()
        {
            // "Total due: " fills 11 columns and the 20-digit number would end at 31, so the
            // number moves to the third line, below the 2-line page.
            var pages = Helpers.LayoutMono("Line one is here.<Newline/>Total due: <Span Style=\"Bold\">12345678901234567890</Span> EUR<Newline/>Thanks.", 30, 2);

            Assert.Equal(2, pages.Count);
            // The first page ends with the first two lines; the cell that moved below is not kept
            // on it.
            Assert.Equal(2, pages[0].Place.Height);
            Assert.All(Helpers.Texts(pages[0]), text => Assert.True(text.Top < 2, text.Cell.Text));
            // The moved number opens the second page at its top-left corner.
            Assert.Equal(("12345678901234567890", 0.0, 0.0), Helpers.Texts(pages[1]).Select(text => (text.Cell.Text, text.Left, text.Top)).First());
        }

        [Fact]
        public void LongTablesSplitRowByRowAndOversizedContentThrows()
        {
            var rows = string.Concat(Enumerable.Range(1, 5).Select(i => "<Row><Cell>r" + i + "</Cell></Row>"));
            // Five single-line rows on 2-line pages must split between rows, two rows per page.
            var pages = Helpers.LayoutMono("<Table CellWidth1=\"1\">" + rows + "</Table>", 30, 2);
            Assert.Equal(new[] { "r1 r2", "r3 r4", "r5" },
                pages.Select(page => string.Join(" ", Helpers.Texts(page).Select(text => text.Cell.Text))));
            Assert.All(pages.SelectMany(page => Helpers.Texts(page)), text => Assert.True(text.Top < 2));

            var controller = new ProportionalParserController(Mode.Paragraph, "DejaVu Sans", 10, Ligatures.None, Kerning.None, null);
            var tallRow = Helpers.Parse(controller, "<Table CellWidth1=\"1\" CellFrameWidth1=\"2\"><Row><Cell><Span Size=\"20\">tall</Span></Cell></Row></Table>", out _);
            // The frame adds 2 points at the top and the bottom of the row, so a 20-point line no
            // longer fits a 15-point page.
            var overfill = Assert.Throws<PageOverfillException>(() => new ProportionalCellLayouter(300, 15).Layout(tallRow));
            var font = new FontInfo.Factory(Ligatures.None, Kerning.None, Mode.Paragraph).Create("DejaVu Sans", false, false, false, 20);
            // The exception reports the line height of the 20-point font plus the 4 points of
            // frame as the height it would need.
            Assert.Equal(font.LineHeight + 4, overfill.MinimumHeight, 6);

            var tooWide = Assert.Throws<InvalidOperationException>(() =>
                Helpers.LayoutMono("<Table CellWidth1=\"\"><Row><Cell>ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmn</Cell></Row></Table>", 30, 5));
            // The width the failure reports is the word's 40 columns times 1.01.
            Assert.Equal(40 * 1.01, (double)tooWide.Data["MinimumWidth"], 6);
        }
    }
}
