/*
 * Lets DynamicComparer handle Workbook values, treating == as equality and Workbook.IsValid as
 * validity.
 */
namespace TalmeVio.Collections
{
    public class WorkbookComparer : DynamicComparer<Model.Workbook>
    {
        public override bool AreEqual(Model.Workbook t1, Model.Workbook t2)
        {
            return t1 == t2;
        }

        public override bool IsValid(Model.Workbook t)
        {
            return t.IsValid;
        }
    }
}
