/*
 * Turns the command line into one input object that serves both layout processors, queues one job
 * on the engine, and blocks until the job ends. It then prints the error or the page count, and
 * returns 2 for bad usage, 1 for a failed job and 0 on success.
 */
using System;
using System.Globalization;
using System.Text;
using System.Threading;
using Brimerel.MethodEditor.DataProcessing;
using Brimerel.MethodEditor.DataProcessing.TypeSetter;

namespace Txt2Cell
{
	/// <summary>
	/// Lays out a markup file with either processor and prints its pages:
	///   Txt2Cell.exe mono FILE LINEWIDTH PAGELINES
	///   Txt2Cell.exe prop FILE LINEWIDTH PAGEHEIGHT FONTNAME FONTSIZE
	/// </summary>
	class Program
	{
		class Input : ITxt2CellInputMonospaced, ITxt2CellInputProportional
		{
			/// <summary>
			/// A null Content makes the processor read the markup from FileName.
			/// </summary>
			public string Content { get { return null; } }
			public string FileName { get; set; }
			public Encoding FileEncoding { get { return Encoding.UTF8; } }
			public double LineWidth { get; set; }
			public double PageHeight { get; set; }
			public string FontName { get; set; }
			public double FontSize { get; set; }
			/// <summary>
			/// The monospaced view truncates to whole characters, so a LineWidth of 80.9 gives 80.
			/// </summary>
			int ITxt2CellInputMonospaced.LineWidth { get { return (int)LineWidth; } }
			int ITxt2CellInputMonospaced.PageLines { get { return (int)PageHeight; } }

			// The example keeps no resources.
			public T GetResource<T>(string name) where T : class
			{
				return null;
			}
		}

		static int Main(string[] args)
		{
			// The length test runs first, so an empty argument list never reaches args[0].
			bool monospaced = args.Length == 4 && args[0] == "mono";

			if (!monospaced && !(args.Length == 6 && args[0] == "prop"))
			{
				Console.Error.WriteLine("Usage: Txt2Cell.exe mono FILE LINEWIDTH PAGELINES");
				Console.Error.WriteLine("       Txt2Cell.exe prop FILE LINEWIDTH PAGEHEIGHT FONTNAME FONTSIZE");
				return 2;
			}

			// Numbers are parsed with the invariant culture, so "10.5" reads as ten and a half
			// whatever the system locale.
			var input = new Input
			{
				FileName   = args[1],
				LineWidth  = double.Parse(args[2], CultureInfo.InvariantCulture),
				PageHeight = double.Parse(args[3], CultureInfo.InvariantCulture),
				FontName   = monospaced ? null : args[4],
				FontSize   = monospaced ? 0 : double.Parse(args[5], CultureInfo.InvariantCulture),
			};

			// The layouter writes every page's cells, with their places and text, to the console.
			CellLayouter.EnabledDumpDuringProcessing = true;

			using (var engine = DataProcessorEngineFactory.CreateEngine())
			{
				var processor = monospaced ? engine["CellXmlv1", "Cellv1Mono"] : engine["CellXmlv1", "Cellv1"];
				var finished = new ManualResetEvent(false);
				var job = engine.Queue(processor, input);

				// A handler added after the job has already finished is still called, so
				// subscribing after Queue cannot leave WaitOne blocked.
				job.Finished += (sender, e) => finished.Set();
				finished.WaitOne();

				if (job.ErrorResult != null)
				{
					Console.Error.WriteLine(job.ErrorResult.Message);
					return 1;
				}

				Console.WriteLine("{0} page(s)", ((ITxt2CellOutput)job.Output).Pages.Count);
				return 0;
			}
		}
	}
}
