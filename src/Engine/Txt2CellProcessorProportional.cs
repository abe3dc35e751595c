/*
 * Turns text, given directly or as a file, into pages of cells set in a caller-chosen proportional
 * font. Run validates the input, parses the text in paragraph mode with automatic ligatures and
 * kerning, then lays it out by line width and page height. The pages are handed back through
 * IStateUpdate.SetOutput, with progress reported at 1, 2, 50 and 100. A cancel request only sets a
 * flag, which Run checks between stages. The object overloads cast and forward, and the overloads
 * that take an output throw.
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
	[Guid("00fb3f6e-f490-4a91-9455-030f93b6abd2")]
	internal class Txt2CellProcessorProportional:ITxt2CellProcessorProportional
	{
		/// <summary>
		/// m_running is true only while Run is past its check; it backs Startable.
		/// </summary>
		bool m_running   = false;
		bool m_canceled  = false;


		/// <summary>
		/// Content takes precedence over FileName. After the range checks, the named font must
		/// really be installed or NotSupportedException is thrown.
		/// </summary>
		public void PreliminaryCheck(ITxt2CellInputProportional input)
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

			if (input.LineWidth < 1)
			{
				throw new ArgumentOutOfRangeException("input.LineWidth", "The value must be at least 1.");
			}

			if (input.PageHeight < 1)
			{
				throw new ArgumentOutOfRangeException("input.PageHeight", "The value must be at least 1.");
			}

			// FontSize must lie strictly between 0 and LineWidth. For example, a FontSize of 12
			// with a LineWidth of 12 is rejected.
			if (input.FontSize <= 0 || input.FontSize >= input.LineWidth)
			{
				throw new ArgumentOutOfRangeException("input.FontSize", "The value must be at bigger than 0 and smaller than input.LineWidth.");
			}


			// When a font is missing, System.Drawing substitutes another family. A
			// case-insensitive match of the resolved family name is the only path that returns
			// without throwing. The probe font is disposed either way.
			using (var font = new System.Drawing.Font(input.FontName, (float)input.FontSize))
			{
				if (font != null && font.FontFamily.Name.Equals(input.FontName, StringComparison.InvariantCultureIgnoreCase))
				{
					return;
				}
			}

			throw new NotSupportedException("The font \"" + input.FontName + "\" is not installed.");
		}


		public void Run(IStateUpdate update, ITxt2CellInputProportional input)
		{
			// Because the check is inside try, a rejected input still gets progress 100 and
			// m_running cleared before the exception leaves.
			try
			{
				PreliminaryCheck(input);
				m_running  = true;
				m_canceled = false;

				update.Canceled += Canceled;

				update.Progress(1);

				var controller = new ProportionalParserController
								(
									Mode.Paragraph,
									input.FontName,
									input.FontSize,
									Ligatures.Automatic,
									Kerning.Automatic,
									input
								);

				update.Progress(2);

				// When canceled, the method returns without output, and the finally block still
				// reports 100.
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

				// Parse errors come back through the out parameter and are rethrown after progress
				// 50.
				if (parsingException != null)
				{
					throw parsingException;
				}


				if (m_canceled)
				{
					return;
				}
				

				var layouter = new ProportionalCellLayouter
							   (
									input.LineWidth,
									input.PageHeight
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
		/// Raised through IStateUpdate.Canceled. It only sets the flag, so a stage already running
		/// is not interrupted.
		/// </summary>
		private void Canceled(object sender, EventArgs e)
		{
			m_canceled = true;
		}


		/// <summary>
		/// Taken from the class's [Guid] attribute; the engine uses it to reject duplicate
		/// registrations.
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
		/// The input model is the same as the monospaced processor's, so the engine's model-pair
		/// lookup distinguishes the two by this output name.
		/// </summary>
		public string OutputDataModel
		{
			get
			{
				return "Cellv1";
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
			PreliminaryCheck((ITxt2CellInputProportional)input);
		}
		

		/// <summary>
		/// Output is always created by the processor itself, matching RequestsOutput returning
		/// false.
		/// </summary>
		public void Run(IStateUpdate update, object input, object output)
		{
			throw new NotSupportedException("The processor accepts a call to Run(update, input) only.");
		}


		public void Run(IStateUpdate update, object input)
		{
			Run(update, (ITxt2CellInputProportional)input);
		}
	}
}
