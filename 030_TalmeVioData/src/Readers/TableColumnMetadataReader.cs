using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.Readers
{
	/// <summary>
	/// Reads columns from a SQL IDataReader
	/// </summary>
	public class TableColumnMetadataReader : RowsetReaderHandler
	{
		/// <summary>
		/// Gets or sets the columns.
		/// </summary>
		/// <value>The columns.</value>
		public List<RowsetColumn> Columns { get; private set; }

		/// <summary>
		/// Gets a value indicating whether this handler wants to read headers.
		/// </summary>
		public override bool ReadHeaders { get { return true; } }

		/// <summary>
		/// Initializes a new instance of the <see cref="TableColumnMetadataReader" /> class.
		/// </summary>
		public TableColumnMetadataReader()
			: base()
		{
			// Only headers are requested here, so no row values are collected.
			Columns = new List<RowsetColumn>();
		}

		/// <summary>
		/// Called when a header for a column is read.
		/// </summary>
		/// <param name="Column">The <see cref="TalmeVio.Data.Access.RowsetColumn"/> received from the query.</param>
		public override void OnHeader(RowsetColumn Column)
		{
			// Columns keep the order in which their headers arrive.
			Columns.Add(Column);
		}
	}
}
