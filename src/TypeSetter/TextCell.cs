/*
 * Text run in the cell tree. Its content is restricted to strings, and IsBlank is updated on every
 * write: null, empty and space-only text count as blank. SetTextFromRaw collapses whitespace runs
 * into single spaces. Reduce trims a trailing space and merges the cell with the following text
 * cell when their formats match, shortening the chain of cells.
 */
using System;
using System.Text;


namespace Brimerel.MethodEditor.DataProcessing.TypeSetter
{
	internal class TextCell : Cell, ITextCell
	{
		//
		// Construction
		//

		internal TextCell(IFontInfo font) : base(font)
		{
			// A cell created without text starts out blank.
			IsBlank = true;
		}


		internal TextCell(ICell formatSource) : base(formatSource)
		{
			IsBlank = true;
		}


		internal TextCell(IFontInfo font, string rawContent) : base(font)
		{
			SetTextFromRaw(rawContent);
		}


		internal TextCell(ICell formatSource, string rawContent) : base(formatSource)
		{
			SetTextFromRaw(rawContent);
		}


		//
		// Format and content
		//

		public void CopyFormatFrom(ITextCell reference)
		{
			base.CopyFormatFrom(reference);
		}


		public void CopyFrom(ITextCell reference)
		{
			base.CopyFrom(reference);
		}



		//
		// Overrides
		//

		public virtual bool IsBlank { get; protected set; }

		/// <summary>
		/// Content that is not a string reads as null.
		/// </summary>
		public string Text
		{
			get
			{
				var text = base.Content;

				if ((text != null) && (text is String))
				{
					return text.ToString();
				}

				return null;
			}
			set
			{
				string text = value;

				// The assignments inside the conditions set IsBlank as each case is tested. Null
				// and "" are blank with null content; "  " is blank but keeps its spaces; "a " is
				// not blank.
				if (IsBlank = (text == null))
				{
					base.Content = text;
					return;
				}

				if (IsBlank = (text.Length == 0))
				{
					base.Content = null;
					return;
				}

				bool noVisibleChar = true;

				foreach (char character in text)
				{
					if (character != ' ')
					{
						noVisibleChar = false;
						break;
					}
				}

				IsBlank = noVisibleChar;
				base.Content = text;
			}
		}


		/// <summary>
		/// For example, "a \t\n b" becomes "a b"; "\r\n" becomes " " and counts as blank; "" gives
		/// null content.
		/// </summary>
		internal void SetTextFromRaw(string str)
		{
			if (str == null)
			{
				IsBlank = true;
				base.Content = str;
				return;
			}

			var strippedText = new StringBuilder(str.Length);
			var was_blank = false;

			//Join all blanks to a single blank, treat spaces, tabs and new lines as a blank.
			foreach (var c in str)
			{
				switch (c)
				{
					case ' ':
					case '\t':
					case '\n':
					case '\f':
					case '\r':
						if (!was_blank)
						{
							was_blank = true;
							// Length++ grows the builder by one padding character, and the indexer
							// then overwrites that new last slot, at the old length, with the
							// character.
							strippedText[strippedText.Length++] = ' ';
						}
						break;

					default:
						was_blank = false;
						strippedText[strippedText.Length++] = c;
						break;
				}
			}

			if (strippedText.Length == 0)
			{
				IsBlank = true;
				base.Content = null;
			}
			else if ((strippedText.Length == 1) && (strippedText[0] == ' '))
			{
				IsBlank = true;
				base.Content = " ";
			}
			else
			{
				IsBlank = false;
				base.Content = strippedText.ToString();
			}
		}


		public override Object Content
		{
			get
			{
				return Text;
			}
			set
			{
				if (value == null || value is String)
				{
					Text = (string)value;
					return;
				}
				throw new ArgumentException("The content of a text cell must be a string.");
			}
		}


		public override ICell CreateEmbryo()
		{
			return new TextCell(Font);
		}


		/// <summary>
		/// Removes exactly one trailing space; text that is just " " becomes null rather than "".
		/// </summary>
		internal static void RemoveTrailingSpaces(ITextCell cell)
		{
			var text = cell.Text;

			if ((text != null) && (text.Length > 0) && (text[text.Length - 1] == ' '))
			{
				cell.Text = (text.Length == 1 ? null : text.Substring(0, text.Length - 1));
			}
		}


		/// <summary>
		/// Removes exactly one leading space; a lone " " becomes null.
		/// </summary>
		internal static void RemoveLeadingSpaces(ITextCell cell)
		{
			var text = cell.Text;

			if ((text != null) && (text.Length > 0) && (text[0] == ' '))
			{
				cell.Text = (text.Length == 1 ? null : text.Substring(1));
			}
		}


		protected internal override void Reduce()
		{
			base.Reduce();

			// When no text cell follows, this run ends here, so its trailing space is dropped.
			var nextCell = Next as ITextCell;

			if (nextCell == null)
			{
				RemoveTrailingSpaces(this);
			}
			else
			{
				var nextText = nextCell.Text;

				// The next text begins with a space, so keeping this trailing space would double
				// it.
				if ((nextText != null) && (nextText.Length > 0) && (nextText[0] == ' '))
				{
					RemoveTrailingSpaces(this);
				}

				// Merging requires the same baseline, point size and face name. Bold, underline
				// and italic matter only when both cells have visible text.
				var sameFormat = Baseline == nextCell.Baseline
								 &&
								 Font.SizeInPoints == nextCell.Font.SizeInPoints
								 &&
								 Font.FaceName  == nextCell.Font.FaceName;

				if (sameFormat)
				{
					// A blank cell takes the next cell's font so the merged text keeps the visible
					// part's style: " " followed by "Bold" gives " Bold" in the bold font.
					if (IsBlank)
					{
						Font = nextCell.Font;
						Text = (Text == null ? nextCell.Text : Text + nextCell.Text);
						// Each call absorbs at most one neighbour, by relinking Next past it.
						Next = nextCell.Next;
					}
					else if (nextCell.IsBlank)
					{
						Text = (Text == null ? nextCell.Text : Text + nextCell.Text);
						Next = nextCell.Next;
					}
					else if (   Font.Bold == nextCell.Font.Bold
							 && Font.Underline == nextCell.Font.Underline
							 && Font.Italic == nextCell.Font.Italic)
					{
						Text = (Text == null ? nextCell.Text : Text + nextCell.Text);
						Next = nextCell.Next;
					}
				}
			}
		}
	}
}
