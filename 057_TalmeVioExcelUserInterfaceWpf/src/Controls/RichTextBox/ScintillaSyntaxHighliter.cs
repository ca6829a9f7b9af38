using ScintillaNET;

namespace TalmeVio.Excel.UserInterface.Wpf.Controls.RichTextBox
{
    /// <summary>
    /// Sets a <see cref="Scintilla"/> editor up for query text and colours it by the editor's code language
    /// (SQL, MDX or DAX); any other language, or none, is plain text.
    /// </summary>
    public static class ScintillaSyntaxHighliter
    {
        const string SqlKeywords = "select from where and or not in is null like as order group by having join inner left right full outer cross on union all distinct top case when then else end with asc desc between exists";
        const string MdxKeywords = "select from where on columns rows pages sections chapters non empty with member set as and or not is null case when then else end dimension properties cell";
        const string DaxKeywords = "evaluate define measure var return order by start at asc desc column table true false not and or in";

        public static void Init(Scintilla scintilla)
        {
            scintilla.Lexer = Lexer.Null;
        }

        public static void Highlight(Scintilla scintilla, string language)
        {
            string keywords;
            switch (language?.ToUpperInvariant())
            {
                case "SQL": keywords = SqlKeywords; break;
                case "MDX": keywords = MdxKeywords; break;
                case "DAX": keywords = DaxKeywords; break;
                default:
                    scintilla.Lexer = Lexer.Null;
                    return;
            }
            // Scintilla's SQL lexer matches keywords of list 0 in lower case, whatever case the text uses.
            scintilla.Lexer = Lexer.Sql;
            scintilla.SetKeywords(0, keywords);
        }
    }
}
