/*
 * Extends a RichTextBox into a code editor that recolors its whole text on each change and
 * highlights the bracket at the caret. FormatText builds pattern-to-color rules from the virtual
 * Show* flags, the registered read-only delimiter pairs and the autocomplete words grouped by
 * type. It then colors the earliest match over and over and finally calls FormatEnclosers.
 * OnTextChanged and the Text setter drive formatting, while OnSelectionChanged reruns bracket
 * highlighting and expands the caret over gray read-only spans. These paths share the
 * m_blnInFormat flag so their own selections do not retrigger them, and WM_SETREDRAW brackets each
 * pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Drawing;

using TalmeVio.Core.Interop;

namespace TalmeVio.Excel.UserInterface.Controls
{
	public class FormattedTextBox : RichTextBox
	{
		/// <summary>
		/// Maps a start delimiter to its end delimiter. Each pair becomes a gray pattern in
		/// FormatText and turns on caret expansion in OnSelectionChanged.
		/// </summary>
		private Dictionary<string, string> m_oReadOnly;
		private List<AutoCompleteItem> m_oAutoCompleteItems;

		/// <summary>
		/// Set while formatting code moves the selection. OnSelectionChanged and OnTextChanged do
		/// nothing while it is set, which keeps each internal Select from starting another format
		/// pass.
		/// </summary>
		private bool	m_blnInFormat;

		public virtual bool ShowUniqueNames
		{
			get
			{
				return true;
			}
		}

		public virtual bool ShowComments
		{
			get
			{
				return true;
			}
		}

		public virtual bool ShowStrings
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// When false, OnSelectionChanged skips bracket matching, though FormatText still calls
		/// FormatEnclosers directly.
		/// </summary>
		public virtual bool BoldEnclosers
		{
			get
			{
				return true;
			}
		}

		internal List<AutoCompleteItem> AutoCompleteItems
		{
			get { return m_oAutoCompleteItems; }
			set { m_oAutoCompleteItems = value; }
		}

		/// <summary>
		/// The item joins the list read by FormatText, so it only shows up in color on the next
		/// format pass.
		/// </summary>
		public void AddAutoCompleteItem(AutoCompleteItemType oType, string strValue, string strParameters, string strDescription)
		{
			AutoCompleteItem	oItem = new AutoCompleteItem(oType, strValue, strParameters, strDescription);
			m_oAutoCompleteItems.Add(oItem);
		}

		public override string Text
		{
			get
			{
				return base.Text;
			}
			set
			{
				base.Text = value;
				FormatText();
			}
		}

		public void FormatText()
		{
			// Texts over 20000 characters are left uncolored, because each pass rescans every
			// pattern from each match position.
			if (Text?.Length > 20000)
				return;

			// WM_SETREDRAW with false stops painting during the many selection changes below; the
			// matching true call and Invalidate at the end repaint once.
			int	WM_SETREDRAW = 0xB;
			DllImports.SendMessage(this.Handle, WM_SETREDRAW, false, IntPtr.Zero);

			m_blnInFormat = true;

			int			nInitialSelectionStart = this.SelectionStart;
			int			nStart = this.SelectionStart;
			int			nLength = this.SelectionLength;

			Dictionary<Regex, Color>	oStyleSheet	= new Dictionary<Regex, Color>();

			// Resets all text to black first, so colors from an earlier pass do not survive where
			// a pattern no longer matches.
			this.SelectAll();
			SelectionColor = Color.Black;

			if (ShowComments)
			{
				oStyleSheet.Add(new Regex(@"/\*.*?\*/", RegexOptions.Singleline), Color.Green);
				oStyleSheet.Add(new Regex(@"//.*$", RegexOptions.Multiline), Color.Green);
			}
			if (ShowStrings) oStyleSheet.Add(new Regex(@"""[^""\\\r\n]*(?:\\.[^""\\\r\n]*)*"""), Color.DarkRed);
			if (ShowUniqueNames) oStyleSheet.Add(new Regex(@"\[[^\]\r\n]*\]"), Color.DarkRed);

			foreach (KeyValuePair<string, string> oKP in m_oReadOnly)
			{
				// For the pair { and } the pattern is {[^}\r\n]*}, so a gray span ends at the
				// first closing delimiter and cannot cross a line break.
				oStyleSheet.Add(new Regex(oKP.Key + "[^" + oKP.Value + "\\r\\n]*" + oKP.Value), Color.Gray);
			}

			string	strMembers = "", strSets = "", strKeywords = "", strSpecial = "";

			foreach (AutoCompleteItem oItem in m_oAutoCompleteItems)
			{
				switch (oItem.Type)
				{
					case AutoCompleteItemType.MemberFunction:
						strMembers += oItem.Value + "|";
						break;
					case AutoCompleteItemType.KeyWord:
						strKeywords += oItem.Value + "|";
						break;
					case AutoCompleteItemType.SpecialWord:
						strSpecial += oItem.Value + "|";
						break;
					case AutoCompleteItemType.SetFunction:
						strSets += oItem.Value + "|";
						break;
				}
			}

			// Words of one type form a single alternation; for example members a and b give
			// \b(a|b)\b, matched case-insensitively as whole words.
			if (strMembers != "")
			{
				oStyleSheet.Add(new Regex(@"\b(" + strMembers.TrimEnd('|') + @")\b", RegexOptions.IgnoreCase) , Color.Red);
			}
			if (strSets != "")
			{
				oStyleSheet.Add(new Regex(@"\b(" + strSets.TrimEnd('|') + @")\b", RegexOptions.IgnoreCase) , Color.CadetBlue);
			}
			if (strKeywords != "")
			{
				oStyleSheet.Add(new Regex(@"\b(" + strKeywords.TrimEnd('|') + @")\b", RegexOptions.IgnoreCase) , Color.Blue);
			}
			if (strSpecial != "")
			{
				oStyleSheet.Add(new Regex(@"\b(" + strSpecial.TrimEnd('|') + @")\b", RegexOptions.IgnoreCase) , Color.LimeGreen);
			}

			//
			// Ok. Now we find the first match, and this is the one that we format.
			// We then loop until nothing more to match.
			// 
			int	nLimit = 0;
			// Each round searches every pattern from nLimit, colors only the earliest match and
			// then resumes after it, so text inside a winning match is never recolored. For
			// example, in x // a "b" the comment at index 2 beats the string at 7, so the string
			// stays green. On a tie the pattern checked first keeps the match, since a later one
			// needs a strictly smaller index. With no match, nMinMatch stays at Text.Length and
			// nLenMatch at 1, which pushes nLimit past the end and ends the loop.
			while (nLimit < Text.Length)
			{
				int	nMinMatch = Text.Length;
				int	nLenMatch = 1;
				Regex	oRegex = null;
				Match	oMatch = null;

				foreach (Regex oStyleRegex in oStyleSheet.Keys)
				{
					MatchCollection mcParams = oStyleRegex.Matches(Text, nLimit);
					if (mcParams.Count > 0)
					{
						Match oPar = mcParams[0];
						if (oPar != null && oPar.Index < nMinMatch)
						{
							oRegex		= oStyleRegex;
							nMinMatch	= oPar.Index;
							oMatch = oPar;
						}
					}

				}

				if (oRegex != null && oMatch != null)
				{
					Select(oMatch.Index, oMatch.Length );
					SelectionColor = oStyleSheet[oRegex];
					nLenMatch = oMatch.Length;
				}
				nLimit = nMinMatch + nLenMatch;
			}

			// Restores the selection captured before SelectAll. The flag is then cleared so
			// FormatEnclosers can set and clear it itself.
			Select(nStart, nLength);

			m_blnInFormat = false;

			FormatEnclosers();

			DllImports.SendMessage(this.Handle, WM_SETREDRAW, true, IntPtr.Zero);
			Invalidate();
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown (e);
		}

		public FormattedTextBox()
		{
			m_oReadOnly			= new Dictionary<string, string>();
			m_oAutoCompleteItems = new List<AutoCompleteItem>();

			AcceptsTab	= true;
			AllowDrop	= true;
			this.m_blnInFormat = false;
		}

		protected override void OnDragOver(DragEventArgs drgevent)
		{
			base.OnDragOver (drgevent);
		}

		protected override void OnSelectionChanged(EventArgs e)
		{
			// Reacts only to a bare caret inside the text; a real selection, the end position, or
			// a change made by formatting code is ignored.
			if (!m_blnInFormat && (SelectionLength == 0) && (SelectionStart < Text.Length))
			{
				if (BoldEnclosers)
				{
					FormatEnclosers();
				}

				if (m_oReadOnly.Count >0)
				{
					// Gray marks the read-only spans colored by FormatText.
					if (SelectionColor == Color.Gray)
					{
						try
						{
							m_blnInFormat = true;

							int	WM_SETREDRAW = 0xB;
							DllImports.SendMessage(this.Handle, WM_SETREDRAW, false, IntPtr.Zero);

							int	nStart = SelectionStart;
							int	nLength = SelectionLength;
						
							// Walks the caret left while it still reports gray. Reaching index 0
							// ends the span there; otherwise nStartI is where the color changed,
							// and the caret steps back right.
							int		nStartI	= -1;
							while (SelectionColor == Color.Gray)
							{
								if (SelectionStart == 0)
								{
									nStartI = 0;
									break;
								}
								SelectionStart--;
							}
							if (nStartI == -1)
							{
								nStartI = SelectionStart;
								SelectionStart++;
							}
						
							// Grows the selection right until SelectionColor stops reporting gray
							// or the text end is reached, which gives the span end nEndI.
							int		nEndI = -1;
							while (SelectionColor == Color.Gray)
							{
								if (SelectionLength + SelectionStart == Text.Length)
								{
									nEndI = SelectionStart + SelectionLength;
									break;
								}
								SelectionLength++;
							}
							if (nEndI == -1)
							{
								nEndI = SelectionStart + SelectionLength - 1;
							}
						
							// A caret sitting exactly on either boundary is left alone, so text
							// can be typed just outside the span. A caret inside the span selects
							// the whole span instead.
							if ((nLength == 0) && ((nStart == nStartI) || (nStart == nEndI)))
							{
								Select(nStart, nLength);
							}
							else if (nEndI >= nStartI)
							{
								Select(nStartI, nEndI - nStartI);
							}
						}
						finally
						{
							// Runs even when the walk throws, so painting and the formatting flag
							// are restored either way.
							m_blnInFormat = false;

							int	WM_SETREDRAW = 0xB;
							DllImports.SendMessage(this.Handle, WM_SETREDRAW, true, IntPtr.Zero);
							Invalidate();
						}
					}
				}
			}
		}

		/// <summary>
		/// Clears bold and the background everywhere, then bolds the bracket touching the caret and
		/// its partner; a bracket with no partner gets a red background.
		/// </summary>
		private void FormatEnclosers()
		{
			int	WM_SETREDRAW = 0xB;
			DllImports.SendMessage(this.Handle, WM_SETREDRAW, false, IntPtr.Zero);

			m_blnInFormat = true;

			int			nInitialSelectionStart = this.SelectionStart;
			int			nStart = this.SelectionStart;
			int			nLength = this.SelectionLength;
			int			nCharStart = 0;
			bool		blnCorrectlyEnclosed = false;

			this.SelectAll();
			SelectionFont = new Font(this.Font, FontStyle.Regular);
			this.SelectionBackColor = Color.White;


			char[]	acEnclosers		= new char[]{']', ')', '}'};
			char[]	acEncloserStart	= new char[]{'[', '(', '{'};

			// The trailing space keeps acStr[caret] in range when the caret is at the end of the
			// text.
			char[]	acStr		= (Text + " ").ToCharArray();
			// A closing bracket just left of the caret searches backward from itself; otherwise an
			// opening bracket right of the caret searches forward. For x(a(b)) with the caret at
			// 1, the '(' at 1 searches forward.
			if (nInitialSelectionStart > 0)
			{
				int		nDir = 0;
				if (acEnclosers.Contains(acStr[nInitialSelectionStart-1]))
				{
					nDir = -1;
					nInitialSelectionStart--;
				}
				if (acEncloserStart.Contains(acStr[nInitialSelectionStart]))
				{
					nDir = 1;
				}

				if (nDir != 0)
				{
					char	cStart = acStr[nInitialSelectionStart];
					nCharStart = nInitialSelectionStart;

					char	cEnd = ' ';

					switch (cStart)
					{
						case '[':
							cEnd = ']';
							break;
						case ']':
							cEnd = '[';
							break;
						case '(':
							cEnd = ')';
							break;
						case ')':
							cEnd = '(';
							break;
						case '}':
							cEnd = '{';
							break;
						case '{':
							cEnd = '}';
							break;
					}

					if (nDir != 0)
					{
						// i counts open brackets of the same kind: each cStart raises it, each
						// cEnd lowers it, and reaching 0 marks the partner. Continuing x(a(b)):
						// '(' at 3 makes 2, ')' at 5 makes 1 and ')' at 6 makes 0, so index 6 is
						// bolded.
						int	i = 1;
						// The search starts one character past the bracket in the search
						// direction.
						int nCharMatchingSearch = nInitialSelectionStart + nDir;
						while (nCharMatchingSearch >= 0 && nCharMatchingSearch < acStr.Length)
						{
							if (acStr[nCharMatchingSearch] == cStart)
							{
								i++;
							}
							if (acStr[nCharMatchingSearch] == cEnd)
							{
								i--;
								if (i == 0)
								{
									this.Select(nCharMatchingSearch, 1);
									SelectionFont = new Font(SelectionFont, FontStyle.Bold);
									blnCorrectlyEnclosed = true;
									break;
								}
							}
							nCharMatchingSearch += nDir;
						}
					}

					// The bracket at the caret is bolded either way; blnCorrectlyEnclosed stays
					// false when the search ran off either end.
					this.Select(nCharStart, 1);
					SelectionFont = new Font(SelectionFont, FontStyle.Bold);
					if (!blnCorrectlyEnclosed)
					{
						this.SelectionBackColor = Color.Red;
					}
				}
			}

			Select(nStart, nLength);

			m_blnInFormat = false;

			DllImports.SendMessage(this.Handle, WM_SETREDRAW, true, IntPtr.Zero);
			Invalidate();
		}

		protected override void OnTextChanged(EventArgs e)
		{
			// Empty text skips both formatting and base.OnTextChanged, so TextChanged handlers are
			// not raised for it.
			if (Text != "")
			{
				try
				{
					if (!m_blnInFormat)
					{
						FormatText();
					}
				}
				catch (Exception)
				{
					// Don't worry about errors here.
					m_blnInFormat = false;

					// The failed pass may have left painting off, so it is switched back on here
					// along with the flag reset above.
					int	WM_SETREDRAW = 0xB;
					DllImports.SendMessage(this.Handle, WM_SETREDRAW, true, IntPtr.Zero);
					Invalidate();
				}

				base.OnTextChanged(e);
			}
		}

		/// <summary>
		/// Builds a minimal RTF document from the plain text with a five-entry color table,
		/// escaping braces and turning each newline into \par. Returns empty when Rtf is null.
		/// </summary>
		private string SetupColorTable()
		{
			if (Rtf == null)
				return "";

			return @"{\rtf1\ansi\ansicpg1252\deff0\deflang2057{\fonttbl{\f0\fnil\fcharset0 Microsoft Sans Serif;}}{\colortbl;\red0\green0\blue128;\red128\green0\blue0;\red255\green0\blue0;\red0\green128\blue0;\red128\green0\blue128;}" + Environment.NewLine +
				@"\viewkind4\uc1\pard\f0\fs17 " + Text.Replace("{", "\\{").Replace("}", "\\}").Replace("\n", "\\par" + Environment.NewLine) + @"\par" + Environment.NewLine + @"}" + Environment.NewLine;
		}

		/// <summary>
		/// The first end delimiter registered for a start wins; later pairs with the same start are
		/// ignored.
		/// </summary>
		internal void AddReadOnlyItem(string strStart, string strEnd)
		{
			if (!m_oReadOnly.ContainsKey(strStart))
			{
				m_oReadOnly.Add(strStart, strEnd);
			}
		}

		/// <summary>
		/// Rebuilds RTF from SetupColorTable and wraps whole-word autocomplete values in \cfN …
		/// \cf0, where N is the color-table index looked up for the item's type. Any exception is
		/// shown in a message box.
		/// </summary>
		public void OldFormatText()
		{
			m_blnInFormat = true;
			if (this.SelectionStart == 0) this.SelectionStart = 1;
			int	nStart	= this.SelectionStart;
			int	nLength	= this.SelectionLength;
			string	strRTF = this.Rtf;

			try
			{
				// Setup base text and init
				strRTF = SetupColorTable();

				char[]	acStr = strRTF.ToCharArray();
				char[]	acWhitespaceCharsMemberF = {' ', '\n', '\t', ','              , ')', ']', '[' };
				char[]	acWhitespaceCharsSetF = {'('     , ' ', '\n', '\t', '\\', ','       , ')', ']', '[' };
				Dictionary<AutoCompleteItemType, int>	oDependencies = new Dictionary<AutoCompleteItemType, int>();
				oDependencies.Add(AutoCompleteItemType.SetFunction, 1);
				oDependencies.Add(AutoCompleteItemType.MemberFunction, 2);
				oDependencies.Add(AutoCompleteItemType.Parameter, 3);
				oDependencies.Add(AutoCompleteItemType.CubeData, 4);

				foreach (AutoCompleteItem oItem in m_oAutoCompleteItems)
				{
					int	nFound = strRTF.IndexOf(oItem.Value, 0, StringComparison.CurrentCultureIgnoreCase);

					while (nFound > -1)
					{
						bool	blnFormat = true;
						int		nLen = oItem.Value.Length;
						acStr = strRTF.ToCharArray();

						// A hit counts only when it is preceded by the text start or a character
						// from the first set, and followed by the text end or a character from the
						// second set.
						if ((nFound != 0) && !acWhitespaceCharsMemberF.Contains(acStr[nFound-1]))
						{
							blnFormat = false;
						}

						if (((nFound + nLen) < strRTF.Length) && !acWhitespaceCharsSetF.Contains(acStr[nFound + nLen]))
						{
							blnFormat = false;
						}

						if (blnFormat)
						{
							// Inserting \cfN and a space adds 5 characters for a one-digit N,
							// which is why the closing \cf0 goes at nFound + nLen + 5.
							strRTF = strRTF.Insert(nFound,"\\cf" + oDependencies[oItem.Type].ToString() + " ");
							strRTF = strRTF.Insert(nFound + nLen + 5 ,"\\cf0 ");
							nFound += 8 + oDependencies[oItem.Type].ToString().Length;
						}


						nFound = strRTF.IndexOf(oItem.Value, nFound + 1, StringComparison.CurrentCultureIgnoreCase);
					}

				}
				Rtf = strRTF;
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, ex.StackTrace);
			}
			Select(nStart, nLength);
			m_blnInFormat = false;
		}


		public void SelectText(int nStart, int nLength)
		{
			Select(nStart, nLength);
		}

		/// <summary>
		/// Copy is offered only when the source allows copying and carries Unicode text; otherwise
		/// the effect is left unchanged.
		/// </summary>
		protected override void OnDragEnter(DragEventArgs drgevent)
		{
			if ((drgevent.AllowedEffect & DragDropEffects.Copy) != DragDropEffects.Copy)
			{
				return;
			}

			if (drgevent.Data.GetDataPresent(DataFormats.UnicodeText))
			{
				drgevent.Effect = DragDropEffects.Copy;
			}

			base.OnDragEnter(drgevent);
		}

		protected override void OnDragDrop(DragEventArgs drgevent)
		{
			//
			// Drop Text
			//
			base.OnDragDrop(drgevent);

			string	strDroppedText = drgevent.Data.GetData(DataFormats.UnicodeText) as string;

			if (strDroppedText != null)
			{
				//
				// Line up drop point with caret
				//
				int		nIndex = this.GetCaretIndexFromPoint(this.PointToClient(new Point(drgevent.X, drgevent.Y)));
	
			
				// Insertion goes through the Text setter, so the whole text is reformatted; an
				// index at or past the end appends instead.
				if ((nIndex >= 0) &&
					(nIndex < this.TextLength))
				{
					//The dropped text should be inserted at the specified drop point.
					Text = Text.Insert(nIndex, strDroppedText);
				}
				else
				{
					// Drop point is outside the text. Just append text.
					AppendText(strDroppedText);
				}

				this.Focus();
			}
		}

		/// <summary>
		/// GetCharIndexFromPosition returns the nearest character, so for the last one a point
		/// right of its left edge moves the index one further. For abc, a drop beyond the left edge
		/// of c yields 3, which OnDragDrop treats as an append.
		/// </summary>
		public int GetCaretIndexFromPoint(Point p)
		{
			int		nIndex = GetCharIndexFromPosition(p);

			//
			// If the index is equal to the text length, any drop point between center of character to the right boundary 
			// of the character triggers a DropText event that results in the UI (cursor) position being set one character
			// too many.
			//
			if(nIndex == Text.Length-1)
			{
				if(p.X > GetPositionFromCharIndex(nIndex).X)
					nIndex++;
			}
		
			return nIndex;
		}
	}
}
