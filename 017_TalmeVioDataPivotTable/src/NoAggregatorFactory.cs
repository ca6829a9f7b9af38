/*
 * Creates NoAggregator instances bound to one field, either empty or restored from saved state.
 * Two factories count as equal when their field names match.
 */
using NReco.PivotData;

namespace TalmeVio.Data.PivotTable
{
    public class NoAggregatorFactory : IAggregatorFactory
    {
        private string fld;

        public string Field { get { return fld; } }

        public NoAggregatorFactory(string field)
        {
            fld = field;
        }

        public IAggregator Create()
        {
            return new NoAggregator(fld);
        }

        public IAggregator Create(object state)
        {
            return new NoAggregator(fld, state);
        }

        #region Equals

        /// <summary>
        /// Equality compares only the field name, with ordinal string equality.
        /// </summary>
        public override bool Equals(object obj)
        {
            var a = obj as NoAggregatorFactory;
            if (a == null)
            {
                return false;
            }
            else
            {
                return a.fld == fld;
            }
        }

        #endregion
    }
}
