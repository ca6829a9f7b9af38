/*
 * Lets DynamicComparer handle Range values, treating == as equality and Range.IsValid as validity.
 */
namespace TalmeVio.Collections
{
    public class RangeComparer : DynamicComparer<Model.Range>
    {
        public override bool AreEqual(Model.Range t1, Model.Range t2)
        {
            return t1 == t2;
        }

        public override bool IsValid(Model.Range t)
        {
            return t.IsValid;
        }
    }
}
