using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;

namespace TalmeVio.Data.Lordanor
{
	/// <summary>
	/// Lordanor is read through its REST API from the report (ExecuteQueryReader(Report, ...)); it
	/// runs no MDX text, so the MDX-text members of DataAccessorBase are not implemented, as in the
	/// other REST accessors.
	/// </summary>
	public partial class LordanorDataAccessor
	{
		public override object ExecuteNonQuery(Connection Conn, string Mdx) => throw new NotImplementedException();

		public override Stream ExecuteQueryReader(Connection Conn, string Mdx) => throw new NotImplementedException();

		public override Stream ExecuteQueryRowsetReader(Connection Conn, string Mdx) => throw new NotImplementedException();

		protected override void ExecuteQueryReader(Connection Conn, string Mdx, QueryReaderHandler Handler, MdxCommandPropertyCollection commandProperties = null) => throw new NotImplementedException();

		protected override void ExecuteQueryReader(Connection Conn, string Mdx, RowsetReaderHandler Handler, bool isDrillthrough) => throw new NotImplementedException();

		protected override void ExecuteQueryRowsetReader(Connection Conn, string Mdx, RowsetReaderHandler Handler) => throw new NotImplementedException();

		public override void ExecuteWriteback(Connection Conn, IEnumerable<CustomInstruction> Instructions) => throw new NotImplementedException();

		protected override void DoExecuteWritebackAsync(object args) => throw new NotImplementedException();

		protected override void ExecuteDataReader(Connection Conn, string Mdx, Action<IDataReader> action) => throw new NotImplementedException();
	}
}
