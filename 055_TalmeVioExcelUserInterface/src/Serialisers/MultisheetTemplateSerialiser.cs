using TalmeVio.Data;
using TalmeVio.Excel.Model;
using TalmeVio.Model;

namespace TalmeVio.Excel.UserInterface.Serialisers
{
    /// <summary>
    /// Thin wrapper around the base serialiser, adding Excel specifics.
    /// </summary>
    public class MultisheetTemplateSerialiser : View.MultisheetTemplate.MultisheetTemplateSerialiser
    {
        protected Model.WorkbookSet _wbs;

        /// <summary>
        /// Create the view serialiser and save references done the tree.
        /// Template should be associated with this WorkbookSet
        /// </summary>
        public MultisheetTemplateSerialiser(Model.WorkbookSet wbs, TalmeVio.Model.Workbook templateBook) : base(wbs.DataEngine, templateBook)
        {
            _wbs = wbs;
        }

        /// <summary>
        /// Generate the workbook with Excel screen updates hidden.
        /// </summary>
        public override void GenerateWorkbook()
        {
            // Screen updates stay hidden for the whole generation and come back when the scope is
            // disposed, even if generation throws.
            using (new ExcelHideUpdate(_wbs.Application))
                base.GenerateWorkbook();
        }

        protected override TalmeVio.Model.Workbook CreateWorkbook()
        {
            // Add a workbook to the workbook set and return it
            Model.WorkbookSet wbs = (Model.WorkbookSet)ServiceProvider.Current.GetInstance<TalmeVio.Model.WorkbookSet>();
            // The new workbook is added to the running application, then wrapped through the
            // workbook set.
            Model.Workbook wb = wbs.GetWorkbook(wbs.Application.Workbooks.Add());
            return wb;
        }
    }
}
