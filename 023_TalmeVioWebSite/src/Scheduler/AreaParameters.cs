/*
 * Holds an integer area type and an area name; the factories pair type 1 with a worksheet name, 0
 * with the workbook and 3 with multiple sheets.
 */
namespace TalmeVio.Web.Site.Scheduler
{
    public  class AreaParameters
    {
        public int AreaToRenderType { get; set; }
        public string AreaToRender { get; set; } = "";

        public AreaParameters() { }
        public AreaParameters(int areaToRenderType, string areaToRender)
        {
            AreaToRenderType = areaToRenderType;
            AreaToRender = areaToRender;
        }

        public static AreaParameters Empty =>
            new AreaParameters();
        public static AreaParameters ForWorksheet(string worksheetName)
        {
            return new AreaParameters(1, worksheetName);
        }
        public static AreaParameters ForWorkbook()
        {
            // Unlike Empty, which keeps the empty-string default, this sets AreaToRender to null.
            return new AreaParameters(0, null);
        }
        public static AreaParameters ForMultisheet()
        {
            return new AreaParameters(3, "");
        }
    }
}
