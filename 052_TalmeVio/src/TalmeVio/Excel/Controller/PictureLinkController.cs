/*
 * Shows an Excel picture shape in automatic colour when its picture link is enabled and in
 * grayscale when it is not.
 */
namespace TalmeVio.Excel.Controller
{
    public class PictureLinkController
    {
        /// <summary>
        /// The shape must be the Excel Shape implementation, because it is cast to reach the
        /// underlying Excel shape.
        /// </summary>
        public static void SetupShape(TalmeVio.Model.PictureLink link, TalmeVio.Model.Shapes.IShape shp)
        {
            var microsoftShp = ((TalmeVio.Excel.Model.Shapes.Shape)shp).ExcelShape;
            SetupShape(link.Enabled, microsoftShp);
        }

        public static void SetupShape(bool enabled, Microsoft.Office.Interop.Excel.Shape excelShp)
        {
            excelShp.PictureFormat.ColorType = enabled ? Microsoft.Office.Core.MsoPictureColorType.msoPictureAutomatic : Microsoft.Office.Core.MsoPictureColorType.msoPictureGrayscale;
        }
    }
}
