/*
 * Holds what the tests share: an input object that both built-in processors accept, a processor
 * that records how and when it was run, and small helpers for running a job, parsing markup and
 * laying it out. RunJob queues a job and blocks on its Finished event, so every processor test
 * reads a completed job. Cells and Texts flatten a laid-out page into a list of cells with page
 * coordinates, which the layout tests then check against line width and page height.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Brimerel.MethodEditor.DataProcessing.TypeSetter;
using Xunit;

// libgdiplus, which System.Drawing uses under Mono, is not thread-safe when it makes fonts, so
// the tests, which lay out text on several threads, run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brimerel.MethodEditor.DataProcessing.Tests
{
    /// <summary>
    /// The caller's input for both built-in processors.
    /// </summary>
    internal class Input : ITxt2CellInputMonospaced, ITxt2CellInputProportional
    {
        /// <summary>
        /// Content and FileName are the two ways to hand in markup; the processor tests show that a
        /// job fails with FileNotFoundException when neither is given.
        /// </summary>
        public string Content { get; set; }
        public string FileName { get; set; }
        public Encoding FileEncoding { get; set; }
        public int LineWidth { get; set; }
        public int PageLines { get; set; }
        public double PageHeight { get; set; }
        public string FontName { get; set; }
        public double FontSize { get; set; }
        /// <summary>
        /// The proportional input sees the same whole-number width as a double, which the tests
        /// treat as a width in points.
        /// </summary>
        double ITxt2CellInputProportional.LineWidth { get { return LineWidth; } }

        public T GetResource<T>(string name) where T : class
        {
            // Always returns null, so no test input supplies a resource.
            return null;
        }
    }

    /// <summary>
    /// A caller's processor that records its runs; while Gate is set, a run waits until the gate
    /// opens or the job is canceled.
    /// </summary>
    internal class RecordingProcessor : IDataProcessor
    {
        /// <summary>
        /// Number of Run calls in progress at the same time, changed only with Interlocked.
        /// </summary>
        int m_running;

        public Guid Guid { get; } = Guid.NewGuid();
        public string InputDataModel { get { return "In"; } }
        public string OutputDataModel { get { return "Out"; } }
        public bool Startable { get { return true; } }
        public bool RequestsOutput { get { return false; } }
        public List<object> Runs { get; } = new List<object>();
        public bool Overlapped { get; private set; }
        public ManualResetEvent Gate { get; set; }
        public ManualResetEvent Running { get; } = new ManualResetEvent(false);
        public bool RanInBackground { get; private set; }

        public void PreliminaryCheck(object input)
        {
        }

        public void PreliminaryCheck(object input, object output)
        {
        }

        public void Run(IStateUpdate update, object input)
        {
            var canceled = new ManualResetEvent(false);
            update.Canceled += (sender, e) => canceled.Set();
            // Overlapped stays true once any run began while another one was still inside Run.
            Overlapped |= Interlocked.Increment(ref m_running) > 1;
            // Runs is a plain list, so it is locked while the run records its input.
            lock (Runs)
            {
                Runs.Add(input);
            }
            RanInBackground = Thread.CurrentThread.IsBackground;
            Running.Set();
            if (Gate != null)
            {
                // The run resumes when the gate opens or the job is canceled; the 10-second
                // timeout keeps a test from hanging if neither happens.
                WaitHandle.WaitAny(new WaitHandle[] { Gate, canceled }, 10000);
            }
            Thread.Sleep(10);
            // The value passes 100 on purpose; the engine test expects the finished job to read
            // 100.
            update.Progress(130);
            // The output is the input with "!" appended, so queuing "a" yields "a!".
            update.SetOutput(input + "!");
            Interlocked.Decrement(ref m_running);
        }

        public void Run(IStateUpdate update, object input, object output)
        {
            Run(update, input);
            // Overrides the "!" output set inside Run, so the job ends with the caller's output.
            update.SetOutput(output);
        }
    }

    internal static class Helpers
    {
        internal static void WaitFinished(IDataProcessorState job)
        {
            var finished = new ManualResetEvent(false);
            // This also works for a job that has already finished, because the engine test expects
            // a Finished handler added late to be called at once.
            job.Finished += (sender, e) => finished.Set();
            // Twenty seconds is twice the processor's gate timeout, so a gated run that is never
            // released still ends before this fails.
            Assert.True(finished.WaitOne(20000), "The job did not finish.");
        }

        internal static IDataProcessorState RunJob(IDataProcessorEngine engine, string outputModel, Input input)
        {
            // Both built-in processors take "CellXmlv1", so only the output model picks monospaced
            // or proportional.
            var job = engine.Queue(engine["CellXmlv1", outputModel], input);
            WaitFinished(job);
            return job;
        }

        internal static ICell Parse(ParserController controller, string body, out Exception exception)
        {
            // Wraps the body in a version 2.0 CellRendering root, the only version the parser
            // tests expect to be accepted.
            return controller.ParseText("<CellRendering Version=\"2.0\">" + body + "</CellRendering>", out exception);
        }

        internal static ICell ParseMono(string body)
        {
            // Paragraph mode with Courier New at 11 points; a parse error fails the test here, not
            // later in layout.
            var parsed = Parse(new MonospacedParserController(Mode.Paragraph, "Courier New", 11, null), body, out Exception exception);
            Assert.Null(exception);
            return parsed;
        }

        internal static IList<ICell> LayoutMono(string body, int lineWidth, int pageLines)
        {
            // The arguments are the line width in characters and the page height in lines.
            return new MonospacedCellLayouter(lineWidth, pageLines).Layout(ParseMono(body));
        }

        /// <summary>
        /// All cells below a page in document order, with their places turned into page
        /// coordinates.
        /// </summary>
        internal static List<(ICell Cell, double Left, double Top)> Cells(ICell cell, double left = 0, double top = 0)
        {
            var result = new List<(ICell, double, double)>();
            // Walks the chain of siblings through Next; each sibling's Place is relative to the
            // same container, so all share the same offset.
            for (; cell != null; cell = cell.Next)
            {
                result.Add((cell, left + cell.Place.Left, top + cell.Place.Top));
                if (cell is IBoxCell box)
                    result.AddRange(Cells(box.InnerCell, left + cell.Place.Left, top + cell.Place.Top));
                if (cell is ITableCell table)
                    foreach (var rowCell in table.Rows.SelectMany(row => row))
                        result.AddRange(Cells(rowCell, left + cell.Place.Left, top + cell.Place.Top));
            }
            return result;
        }

        internal static List<(ITextCell Cell, double Left, double Top)> Texts(ICell page)
        {
            // Only text cells with text are kept, in the same document order.
            return Cells(page).Where(item => item.Cell is ITextCell text && text.Text != null)
                              .Select(item => ((ITextCell)item.Cell, item.Left, item.Top)).ToList();
        }
    }
}
