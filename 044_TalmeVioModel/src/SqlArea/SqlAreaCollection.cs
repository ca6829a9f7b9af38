/*
 * Holds the workbook's SQL areas and removes any whose formula cell is gone, invalid, or no longer
 * contains XL3SQLAREA (compared upper-cased). It also finds an area by the location of its formula
 * cell.
 */
using System.Linq;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.SqlArea
{
    public class SqlAreaCollection : SerialisableObjectCollection<SqlArea>
    {
        public SqlAreaCollection() : base("sqlareas")
        {

        }

        public void RemoveInvalidSqlAreas()
        {
            this.RemoveAll(area => area.FormulaSource == null || !area.FormulaSource.IsValid || !area.FormulaSource.Formula.ToUpper().Contains("XL3SQLAREA"));
        }

        public SqlArea this[Range FormulaSource]
        {
            get
            {
                // Matches by Location among areas with a valid formula source and returns the
                // first match or null. Contains is this same lookup tested for null.
                return this.FirstOrDefault(fp => fp.FormulaSource != null && fp.FormulaSource.IsValid && fp.FormulaSource.Location == FormulaSource.Location);
            }
        }

        public bool Contains(Range FormulaSource)
        {
            return this[FormulaSource] != null;
        }
    }
}
