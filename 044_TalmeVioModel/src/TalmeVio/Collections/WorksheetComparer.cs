/*
 * Lets DynamicComparer handle Worksheet values, treating == as equality and Worksheet.IsValid as
 * validity.
 */
namespace TalmeVio.Collections
{
    public class WorksheetComparer : DynamicComparer<Model.Worksheet>
    {
        public override bool AreEqual(Model.Worksheet t1, Model.Worksheet t2)
        {
            return t1 == t2;
        }

        public override bool IsValid(Model.Worksheet t)
        {
            return t.IsValid;
        }
    }
}
