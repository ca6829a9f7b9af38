/*
 * Chart title for JSON, with the main title and subtitle each held as HTML.
 */
namespace TalmeVio.View.Charting.Json
{
    internal class Title
    {
        public TitlePart mainTitle;
        public TitlePart subTitle;
    }

    internal class TitlePart
    {
        public string html;
    }
}
