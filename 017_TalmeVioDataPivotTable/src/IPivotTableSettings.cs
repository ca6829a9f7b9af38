using System.Xml.Serialization;

namespace TalmeVio.Data
{
	/// <summary>
	/// The pivot table limits kept in the user's settings and written to their XML.
	/// </summary>
	public interface IPivotTableSettings : IXmlSerializable
	{
		int DataSourceMaxRowCount { get; set; }

		int ReportMaxCellCount { get; set; }

		string FilePath { get; set; }
	}
}
