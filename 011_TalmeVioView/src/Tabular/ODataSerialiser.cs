using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.Relational;
using TalmeVio.Model;

namespace TalmeVio.View.Tabular
{
	/// <summary>
	/// Class for ODataQuery relational data serialisation
	/// </summary>
	public abstract class ODataSerialiser : DbTableSerialiser<ODataQuery>
	{
		public ODataSerialiser(DataEngine de, Workbook book, Worksheet sheet, Model.Table tbl) : base(de, book, sheet, tbl) { }
	}
}
