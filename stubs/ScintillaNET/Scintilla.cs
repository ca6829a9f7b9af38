// Stand-in for ScintillaNET.Scintilla, the WinForms code editor: a multi-line WinForms TextBox without the native
// Scintilla module (so no syntax colouring).
using System.Windows.Forms;

namespace ScintillaNET
{
	public class Scintilla : TextBox
	{
		static string _modulePath;

		public Scintilla()
		{
			Multiline = true;
			AcceptsReturn = true;
			AcceptsTab = true;
			WordWrap = false;
			ScrollBars = ScrollBars.Both;
			Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, 10F);
		}

		/// <summary>Where the native editor module would be loaded from; the stand-in keeps the path only.</summary>
		public static void SetModulePath(string modulePath) { _modulePath = modulePath; }

		/// <summary>The width, in pixels, the horizontal scroll bar allows for.</summary>
		public int ScrollWidth { get; set; }

		/// <summary>The language the native module would colour the text as; kept only.</summary>
		public Lexer Lexer { get; set; }

		readonly string[] _keywords = new string[9];

		/// <summary>Keyword list <paramref name="set"/> (0-8) of the lexer, space separated; kept only.</summary>
		public void SetKeywords(int set, string keywords) { _keywords[set] = keywords; }
	}
}
