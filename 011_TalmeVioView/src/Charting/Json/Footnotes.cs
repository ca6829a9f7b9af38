/*
 * Footnote list for chart JSON: a floating flag plus items, each with a colour, label, HTML and
 * two coordinate pairs.
 */
namespace TalmeVio.View.Charting.Json
{
    internal class Footnotes
    {
        public bool floating;
        public Footnote[] items;
    }

    internal class Footnote
    {
        public string backcolor;
        public string label;
        public string html;
        public int x, y;
        public int labelx, labely;
    }
}
