/*
 * Produces a template file as bytes: a MultisheetTemplateSerialiser builds a target workbook from
 * the given WebBook and context, and that SpreadsheetGear workbook is saved to memory in its own
 * file format.
 */
using TalmeVio;
using TalmeVio.Collections;
using TalmeVio.Model.Charting;
using TalmeVio.Web.Extensions;
using TalmeVio.Web.Mvc.Model;

namespace TalmeVio.Web.Mvc.View.Templates
{
    public class MultisheetTemplateGenerator : ITemplateGenerator
    {
        private IContext _ctx;

        public MultisheetTemplateGenerator(TalmeVio.Web.Mvc.Model.IContext ctx)
        {
            _ctx = ctx;
        }

        public byte[] GenerateTemplate(WebBook book)
        {
            MultisheetTemplateSerialiser baker = new MultisheetTemplateSerialiser(_ctx, book);
            baker.GenerateWorkbook();

            // TargetBook is read only after GenerateWorkbook has run.
            SpreadsheetGear.IWorkbook destWorkbook = ((WebBook)baker.TargetBook).Workbook;
            byte[] data = destWorkbook.SaveToMemory(destWorkbook.FileFormat);

            return data;
        }
    }
}
