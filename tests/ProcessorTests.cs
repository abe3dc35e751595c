/*
 * Runs both built-in processors through the engine as a caller would and checks their pages, plus
 * a few font helpers the proportional processor relies on. Each job is queued with an Input
 * through Helpers.RunJob, which waits for it to finish, and the tests then read ErrorResult,
 * Progress and the ITxt2CellOutput pages. Layout is checked by flattening each page into texts
 * with page coordinates and comparing their right and bottom edges with the requested line width
 * and page height. The last tests call FontInfo and the parser controllers directly, to check font
 * fallback and how many characters fit a width.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Brimerel.MethodEditor.DataProcessing.TypeSetter;
using Xunit;

namespace Brimerel.MethodEditor.DataProcessing.Tests
{
    public class ProcessorTests
    {
        /// <summary>
        /// Long enough to wrap over several 30-character lines and spill onto more than one 3-line
        /// page.
        /// </summary>
        const string Paragraph = "The quick brown fox jumps over the lazy dog, and then it runs far away into the woods "
                               + "where nobody will ever find it again, not even the hunters with their dogs.";

        [Fact]
        public void MonospacedProcessorLaysOutContentAndFilesWithinLineWidthAndPageLines()
        {
            string fileName = Path.GetTempFileName();
            try
            {
                var latin1 = Encoding.GetEncoding("iso-8859-1");
                // The file holds non-ASCII letters in Latin-1, so it reads correctly only if the
                // processor uses the given FileEncoding.
                File.WriteAllText(fileName, "<CellRendering Version=\"2.0\">Grüße " + Paragraph + "</CellRendering>", latin1);
                using (var engine = DataProcessorEngineFactory.CreateEngine())
                {
                    var fromContent = Helpers.RunJob(engine, "Cellv1Mono", new Input
                    {
                        Content = "<CellRendering Version=\"2.0\">" + Paragraph + "</CellRendering>", LineWidth = 30, PageLines = 3
                    });
                    var fromFile = Helpers.RunJob(engine, "Cellv1Mono", new Input
                    {
                        FileName = fileName, FileEncoding = latin1, LineWidth = 30, PageLines = 3
                    });

                    foreach (var job in new[] { fromContent, fromFile })
                    {
                        Assert.Null(job.ErrorResult);
                        var pages = ((ITxt2CellOutput)job.Output).Pages;
                        // More than one page shows the PageLines limit was applied and not
                        // ignored.
                        Assert.True(pages.Count > 1);
                        foreach (var text in pages.SelectMany(page => Helpers.Texts(page)))
                        {
                            // Monospaced places count characters and lines, so 30 and 3 are the
                            // exact limits.
                            Assert.True(text.Left + text.Cell.Place.Width <= 30, text.Cell.Text);
                            Assert.True(text.Top + text.Cell.Place.Height <= 3, text.Cell.Text);
                        }
                    }
                    // The first text of the first page must start with the accented word, which
                    // shows the file's letters were decoded as Latin-1.
                    Assert.StartsWith("Grüße The", Helpers.Texts(((ITxt2CellOutput)fromFile.Output).Pages[0])[0].Cell.Text);
                }
            }
            finally
            {
                // Removed in finally, so a failed assertion does not leave the temporary file
                // behind.
                File.Delete(fileName);
            }
        }

        [Fact]
        public void ProportionalProcessorWrapsWithinLineWidthInPoints()
        {
            using (var engine = DataProcessorEngineFactory.CreateEngine())
            {
                var job = Helpers.RunJob(engine, "Cellv1", new Input
                {
                    Content = "<CellRendering Version=\"2.0\">" + Paragraph + "</CellRendering>",
                    LineWidth = 150, PageHeight = 40, FontName = "DejaVu Sans", FontSize = 10
                });

                Assert.Null(job.ErrorResult);
                Assert.Equal(100, job.Progress);
                var pages = ((ITxt2CellOutput)job.Output).Pages;
                var texts = pages.SelectMany(page => Helpers.Texts(page)).ToList();
                Assert.True(pages.Count > 1);
                Assert.True(texts.Count > 4);
                foreach (var text in texts)
                {
                    // Allows 0.03 points beyond the limits for measured widths.
                    Assert.True(text.Left + text.Cell.Place.Width <= 150.03, text.Cell.Text);
                    Assert.True(text.Top + text.Cell.Place.Height <= 40.03, text.Cell.Text);
                }
                // With all spaces removed, the texts rebuild the paragraph, so wrapping lost or
                // repeated no letter even if spaces moved at the breaks.
                Assert.Equal(Paragraph.Replace(" ", ""), string.Concat(texts.Select(text => text.Cell.Text)).Replace(" ", ""));
            }
        }

        [Fact]
        public void PreliminaryChecksReachTheCallerAsErrorResult()
        {
            const string markup = "<CellRendering Version=\"2.0\">x</CellRendering>";
            // Each case gives the output model, an input that one of the processor's preliminary
            // checks rejects, and the exception type the caller should see.
            var cases = new (string Model, Input Input, Type Error)[]
            {
                ("Cellv1Mono", new Input { LineWidth = 30, PageLines = 1 }, typeof(FileNotFoundException)),
                ("Cellv1Mono", new Input { FileName = "missing.xml", LineWidth = 30, PageLines = 1 }, typeof(FileNotFoundException)),
                ("Cellv1Mono", new Input { Content = markup, LineWidth = 29, PageLines = 1 }, typeof(ArgumentOutOfRangeException)),
                ("Cellv1Mono", new Input { Content = markup, LineWidth = 30, PageLines = 0 }, typeof(ArgumentOutOfRangeException)),
                ("Cellv1", new Input { Content = markup, LineWidth = 10, PageHeight = 10, FontName = "DejaVu Sans", FontSize = 10 }, typeof(ArgumentOutOfRangeException)),
                ("Cellv1", new Input { Content = markup, LineWidth = 100, PageHeight = 10, FontName = "No Such Face", FontSize = 10 }, typeof(NotSupportedException)),
            };
            using (var engine = DataProcessorEngineFactory.CreateEngine())
            {
                foreach (var item in cases)
                {
                    var job = Helpers.RunJob(engine, item.Model, item.Input);
                    Assert.IsType(item.Error, job.ErrorResult);
                    // A failed check yields no output at all.
                    Assert.Null(job.Output);
                }
            }
        }

        [Fact]
        public void FontFaceThatIsNotInstalledFallsBack()
        {
            // The proportional controller falls back to Arial, the monospaced one to Courier New;
            // an installed face is kept.
            Assert.Equal("Arial", new ProportionalParserController(Mode.Paragraph, "No Such Face", 10, Ligatures.None, Kerning.None, null).FontName);
            Assert.Equal("DejaVu Sans", new ProportionalParserController(Mode.Paragraph, "DejaVu Sans", 10, Ligatures.None, Kerning.None, null).FontName);
            Assert.Equal("Courier New", new MonospacedParserController(Mode.Paragraph, "No Such Face", 11, null).FontName);
        }

        [Fact]
        public void GetMaxCharsNeverReturnsMoreCharactersThanFit()
        {
            const string text = "Wide WWW and narrow iii text";
            // The arguments after the name are three false style flags and the size in points.
            var font = new FontInfo.Factory(Ligatures.None, Kerning.None, Mode.Paragraph).Create("DejaVu Sans", false, false, false, 10);
            // An em dash is one em wide in DejaVu Sans: 10 points at 10 points, measured in whole pixels.
            Assert.InRange(font.Emdash, 9, 11);
            // The values range from no room at all, through sizes that end inside a word, to more
            // than the whole text needs.
            foreach (double available in new[] { 0, 3, 20, 47.5, 500 })
            {
                // Counts from index 2, so the characters that fit are text[2 .. 2 + count), and
                // width is their measured width.
                int count = font.GetMaxChars(text, 2, out double width, out _, available);
                font.Measure(text.Substring(0, 2 + count), 2, out double fitting, out _);
                // The width returned must equal a separate measurement of the same characters, so
                // the two methods agree.
                Assert.Equal(fitting, width);
                Assert.True(width <= available);
                if (2 + count < text.Length)
                {
                    // One character more must overflow, so GetMaxChars stops at the largest count
                    // that fits.
                    font.Measure(text.Substring(0, 3 + count), 2, out double tooWide, out _);
                    Assert.True(tooWide > available);
                }
            }
        }
    }
}
