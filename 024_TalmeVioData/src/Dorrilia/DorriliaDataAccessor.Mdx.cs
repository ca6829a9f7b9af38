using System;
using System.Collections.Generic;
using System.IO;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;

namespace TalmeVio.Data.Dorrilia
{
	/// <summary>
	/// Dorrilia is read through its REST and GraphQL APIs from the report; it runs no MDX text and
	/// has no named schema rowsets, so these members of DataAccessorBase are not implemented, as in
	/// the other REST accessors.
	/// </summary>
	public partial class DorriliaDataAccessor
	{
		public override object ExecuteNonQuery(Connection Conn, string Mdx) => throw new NotImplementedException();

		public override Stream ExecuteQueryReader(Connection Conn, string Mdx) => throw new NotImplementedException();

		public override Stream ExecuteQueryRowsetReader(Connection Conn, string Mdx) => throw new NotImplementedException();

		protected override void ExecuteQueryReader(Connection Conn, string Mdx, QueryReaderHandler Handler, MdxCommandPropertyCollection commandProperties = null) => throw new NotImplementedException();

		protected override void ExecuteQueryReader(Connection Conn, string Mdx, RowsetReaderHandler Handler, bool isDrillthrough) => throw new NotImplementedException();

		protected override void ExecuteQueryRowsetReader(Connection Conn, string Mdx, RowsetReaderHandler Handler) => throw new NotImplementedException();

		protected override List<Dictionary<string, string>> RetrieveOlapRowsetImpl(Connection Conn, string Schema, params Tuple<string, object>[] Restrictions) => throw new NotImplementedException();
	}
}
