/*
 * Abstract selection item base that adds only an integer SolveOrder property.
 */
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Data.ReportDefinition
{
	public abstract class CalculatedMember : SelectionItem
	{
		public int SolveOrder { get; set; }
	}
}
