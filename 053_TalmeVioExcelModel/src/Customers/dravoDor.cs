using TalmeVio.Controller;
using TalmeVio.Excel.Model.Shapes;

namespace TalmeVio.Excel.Model.Customers
{
    /// <summary>
    /// The cMORE/XL edition's own rules (white label "CMORE").
    /// </summary>
    public static class dravoDor
    {
        /// <summary>
        /// A cMORE chart: a chart shape of a workbook when the add-in runs as cMORE/XL (the licence's white label, which
        /// the add-in's start sets on WhiteLabelController).
        /// </summary>
        public static bool IsCMoreChart(Workbook book, Shape shp)
        {
            return shp.Type == TalmeVio.Model.Shapes.Types.Chart && WhiteLabelController.IscMORE(WhiteLabelController.WhiteLabel);
        }
    }
}
