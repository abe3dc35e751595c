/*
 * Turns text, given directly or as a file, into pages of cells set in a monospaced font. Run
 * validates the input, then picks Consolas if it is installed and Courier New otherwise, parses
 * the text in paragraph mode and lays the result out by line width and lines per page. The pages
 * are handed back through IStateUpdate.SetOutput, and progress is reported at 1, 2, 3, 50 and 100.
 * A cancel request through the update object only sets a flag, and Run checks it between stages.
 * The object overloads cast their input and forward to the typed methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Brimerel.MethodEditor.DataProcessing.TypeSetter;


namespace Brimerel.MethodEditor.DataProcessing.Engine
{
	/// <summary>
	/// Represents a data processor.
	/// </summary>
	/// <remarks>
	/// The detailed descriptions of these class members are found in the IDataProcessor interface
	/// definition and are not duplicated here to help keep these descriptions current.
	/// </remarks>
	[Guid("0987e238-243e-4176-86c0-bd60723ec8c9")]
	internal class Txt2CellProcessorMonospaced:ITxt2CellProcessorMonospaced
	{
		/// <summary>
		/// The font probe result is shared by all instances. Null means not probed yet; true means
		/// the family resolved to Consolas.
		/// </summary>
		static System.Nullable<bool> m_useConsolas = null;

		/// <summary>
		/// m_running backs Startable. It is set once the check passes and cleared in the finally
		/// block.
		/// </summary>
		bool m_running   = false;
		bool m_canceled  = false;


		/// <summary>
		/// Content takes precedence: the file is only checked when Content is null. A LineWidth of
		/// 29 or a PageLines of 0 throws ArgumentOutOfRangeException.
		/// </summary>
		public void PreliminaryCheck(ITxt2CellInputMonospaced input)
		{
			if (input.Content == null)
			{
				if (input.FileName == null)
				{
					throw new FileNotFoundException("Filename or content is missing.");
				}

				if (!File.Exists(input.FileName))
				{
					throw new FileNotFoundException("File is missing: \"" + input.FileName + "\"");
				}
			}

			if (input.LineWidth < 30)  //Arbitrary limit.
			{
				throw new ArgumentOutOfRangeException("input.LineWidth", "The value must be at least 30.");
			}

			if (input.PageLines < 1)
			{
				throw new ArgumentOutOfRangeException("input.PageLines", "The value must be at least 1.");
			}
		}


		public void Run(IStateUpdate update, ITxt2CellInputMonospaced input)
		{
			// The check runs inside try, so a failing check still reaches the finally block, which
			// reports 100 and clears m_running before the exception propagates.
			try
			{
				PreliminaryCheck(input);
				m_running  = true;
				m_canceled = false;

				update.Canceled += Canceled;
				
				update.Progress(1);

				var fontName = "Consolas";

				if (m_useConsolas == null)
				{
					var consolasFont = new System.Drawing.Font(fontName, 11);

					// System.Drawing substitutes another family for a missing font, so comparing
					// the resolved family name case-insensitively shows whether Consolas is
					// installed.
					if (consolasFont != null && consolasFont.FontFamily.Name.Equals(fontName, StringComparison.InvariantCultureIgnoreCase))
					{
						m_useConsolas = true;
					}
					else
					{
						m_useConsolas = false;
					}

					consolasFont.Dispose();
				}

				update.Progress(2);

				var controller = new MonospacedParserController
								(
									Mode.Paragraph,
									m_useConsolas.Value ? fontName : "Courier New",
									11,
									input
								);

				update.Progress(3);

				// A cancel returns before SetOutput, so the job ends without output, while the
				// finally block still reports progress 100.
				if (m_canceled)
				{
					return;
				}
				

				Exception parsingException;
				ICell parsed;

				if (input.Content != null)
				{
					parsed = controller.ParseText(input.Content, out parsingException);
				}
				else
				{
					parsed = controller.ParseFile(input.FileName, input.FileEncoding, out parsingException);
				}

				update.Progress(50);

				// Parse errors arrive through the out parameter and are rethrown only after
				// progress 50 is reported.
				if (parsingException != null)
				{
					throw parsingException;
				}

				if (m_canceled)
				{
					return;
				}


				var layouter = new MonospacedCellLayouter
							   (
									input.LineWidth,
									input.PageLines
							   );

				IList<ICell> pages = layouter.Layout(parsed);

				update.SetOutput(new Txt2CellOutput(pages));
			}
			finally
			{
				update.Progress(100);

				m_running = false;
			}
		}


		/// <summary>
		/// This handler only sets a flag that Run polls between stages, so a parse or layout
		/// already in progress runs to its end.
		/// </summary>
		private void Canceled(object sender, EventArgs e)
		{
			m_canceled = true;
		}


		/// <summary>
		/// The identity comes from the class's [Guid] attribute; the engine compares it to reject
		/// duplicate registrations.
		/// </summary>
		public Guid Guid
		{
			get
			{
				return this.GetType().GUID;
			}
		}


		public string InputDataModel
		{
			get
			{
				return "CellXmlv1";
			}
		}

		/// <summary>
		/// Both Txt2Cell processors take CellXmlv1 input, so the engine's lookup by model pair
		/// tells them apart by this output name.
		/// </summary>
		public string OutputDataModel
		{
			get
			{
				return "Cellv1Mono";
			}
		}


		public bool Startable
		{
			get
			{
				return !m_running;
			}
		}


		public bool RequestsOutput
		{
			get
			{
				return false;
			}
		}
		

		public void PreliminaryCheck(object input, object output)
		{
			throw new NotSupportedException("The processor accepts a call to PreliminaryCheck(input) only.");
		}


		public void PreliminaryCheck(object input)
		{
			PreliminaryCheck((ITxt2CellInputMonospaced)input);
		}
		

		/// <summary>
		/// This processor creates its own output, so the overloads that take a caller-supplied
		/// output throw.
		/// </summary>
		public void Run(IStateUpdate update, object input, object output)
		{
			throw new NotSupportedException("The processor accepts a call to Run(update, input) only.");
		}


		public void Run(IStateUpdate update, object input)
		{
			Run(update, (ITxt2CellInputMonospaced)input);
		}
	}
}
